/*
 * Exception type carrying only a message, for time-related failures.
 */
using System;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Serilog;

namespace Plugin.App.Exceptions
{
    public class TimeException : Exception
    {
        public TimeException(string message) : base(message) { }
    }
}
