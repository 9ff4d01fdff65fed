/*
 * Builds a DataServiceException from a message and an optional inner exception, and returns it for
 * the caller to throw.
 */
using System;
using System.Data.Services;

namespace Milerel.DataServices.Common.Exceptions
{
    public static class ExceptionManager
    {
        public static DataServiceException CreateDataServiceException(string message, Exception innerException = null)
        {
            return new DataServiceException(message, innerException);
        }
    }
}
