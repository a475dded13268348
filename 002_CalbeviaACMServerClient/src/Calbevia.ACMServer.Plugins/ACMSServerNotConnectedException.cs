/*
 * Exception type with the three standard constructors, each passing its optional message and inner
 * exception unchanged to Exception. It adds no data of its own.
 */
using System;

namespace Calbevia.ACMServer.Plugins {

    public class ACMSServerNotConnectedException : Exception {

        public ACMSServerNotConnectedException() : base() {
        }

        public ACMSServerNotConnectedException(string message) : base(message) {
        }

        public ACMSServerNotConnectedException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
