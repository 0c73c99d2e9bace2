using System;
using System.Net;

namespace ReportingSSRS.WebServiceModels.Common
{
    [Serializable]
    public class RSReportException : Exception
    {
        public RSReportException()
        {
        }

        public RSReportException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Several error codes can share one status, e.g. 404, so ErrorCode is needed to tell them
        /// apart.
        /// </summary>
        public HttpStatusCode HttpStatus { get; set; }

        // some error codes (see constants) are returned for certain situations, but the httpstatuscode does not exist.
        // therefore the error code, as well as the http status code are contained within
        // subsequent parsing of the error code can be done if interpreting the request
        // status code is not sufficient, ie 404 not found can occur from item not found,
        // as well as menu item not found.
        public string ErrorCode { get; set; }
    }
}
