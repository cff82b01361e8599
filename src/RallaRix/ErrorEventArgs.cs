using System;

namespace RallaRix
{
    public class ErrorEventArgs : EventArgs
    {
        public enum ErrorType
        {
            GeneralError
        }

        public ErrorEventArgs(ErrorType type, string message)
        {
            Type = type;
            Message = message;
        }

        public ErrorType Type { get; }

        public string Message { get; }
    }
}
