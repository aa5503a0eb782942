using System;
using System.Text;

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// The message of the exception followed by the message of each inner exception.
        /// </summary>
        public static string GetExceptionMessageIncludingInnerExceptions(Exception exception)
        {
            StringBuilder messages = new StringBuilder(exception.Message);
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                messages.Append(" ---> ").Append(inner.Message);
            }
            return messages.ToString();
        }
    }
}
