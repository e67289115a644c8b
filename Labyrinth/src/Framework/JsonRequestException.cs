/*
 * Exception that records the URL of a failed service request and wraps the underlying exception
 * under a fixed message.
 */
using System;
using Squared.Task;
using Squared.Util;
using System.Xml.Serialization;

namespace Labyrinth.Framework {
    public class JsonRequestException : Exception {
        public readonly string Url;

        public JsonRequestException (string url, Exception innerException)
            : base("The service request failed.", innerException) {
            Url = url;
        }
    }
}
