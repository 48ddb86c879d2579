/*
 * Wraps error text that is sent through the messenger. The constructor throws ArgumentException
 * for null or empty text before it stores the text.
 */
using System;

namespace NotificationViewer.ViewModels.Messages
{
    internal class ErrorMessage
    {
        public ErrorMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException("Error message cannot be null or empty.");
            }

            Message = message;
        }

        public string Message { get; init; }
    }
}
