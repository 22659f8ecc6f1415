/*
 * Exception carrying only a message and, optionally, an inner exception recording the underlying
 * cause.
 */
using System;

namespace TorleRia.Client.Core.Interfaces;

public class ActivationException : Exception
{
    public ActivationException(string message) : base(message) { }
    public ActivationException(string message, Exception innerException) : base(message, innerException) { }
}
