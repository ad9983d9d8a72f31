/*
 * Exception whose message OnStart logs without a stack trace.
 */
using System;

namespace POSGatewayService.Exceptions
{
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message)
        : base(message)
        {
        }
    }
}
