using System;
using System.Collections.Generic;
using System.Linq;
using com.obrotro.wing.types;

namespace com.obrotro.wing.core.xmlclient.types
{
    /// <summary>
    /// An error in the client's own use of a transaction (a request that cannot be built).
    /// </summary>
    public class InternalException : Exception
    {
        public const string ErrorId_InternalError = "InternalError";
        public const string ErrorId_NoTicketTag = "NoTicketTag";

        public InternalException(string errorId)
            : base(errorId)
        {
            ErrorId = errorId;
        }

        public string ErrorId { get; private set; }
    }

    /// <summary>
    /// An error in what went over the wire: an answer not understood, a capability the service lacks.
    /// </summary>
    public class WireException : Exception
    {
        /// <summary>
        /// For example, ("Bad", "a", "b") gives the message "Bad: a, b", and "Bad" alone gives
        /// "Bad".
        /// </summary>
        public WireException(string errorId, params string[] args)
            : base(args.Length == 0 ? errorId : errorId + ": " + string.Join(", ", args))
        {
            ErrorId = errorId;
            Args = args;
        }

        public string ErrorId { get; private set; }

        public string[] Args { get; private set; }
    }

    /// <summary>
    /// An error the XML service reported for the request (such as wrong credentials), or found in its answer.
    /// </summary>
    public class TransactionStatusException : Exception
    {
        /// <summary>
        /// A null args array becomes an empty array, and the message is then just the error id.
        /// </summary>
        public TransactionStatusException(string errorId, string[] args)
            : base(args == null || args.Length == 0 ? errorId : errorId + ": " + string.Join(", ", args))
        {
            ErrorId = errorId;
            Args = args ?? new string[0];
        }

        public string ErrorId { get; private set; }

        public string[] Args { get; private set; }

        /// <summary>What the service said, when the error came from its answer.</summary>
        public XmlServiceErrorInfo ErrorInfo { get; internal set; }
    }

    /// <summary>
    /// A way the user may get past an error. A type-safe enum.
    /// </summary>
    public sealed class ErrorResolution
    {
        /// <summary>
        /// The constructor is private, so the static instances are the only values there are, and
        /// they can be compared by reference.
        /// </summary>
        public static readonly ErrorResolution RESTART_DESKTOP = new ErrorResolution("restart-desktop");
        private readonly string name;

        private ErrorResolution(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// An error an XML service answered with.
    /// </summary>
    public class XmlServiceErrorInfo
    {
        public string Server { get; set; }

        public string ErrorId { get; set; }

        public string InternalErrorType { get; set; }

        public string InternalErrorValue { get; set; }

        public string BrowserErrorValue { get; set; }

        public ErrorResolution[] SuggestedResolutions { get; set; }

        /// <summary>What the request was about (such as its user and target), for the error's message.</summary>
        public Dictionary<string, object> Properties { get; set; }
    }

    /// <summary>
    /// Turns an XML service's error answer into the exception it stands for.
    /// </summary>
    public static class ErrorResponsePacket
    {
        /// <summary>
        /// Throws the error: a DesktopUnavailableException for the errors that make a desktop unavailable,
        /// else a TransactionStatusException of the error id; the info's properties are the error's arguments.
        /// </summary>
        public static void handleError(XmlServiceErrorInfo info)
        {
            // Property values are taken in the dictionary's enumeration order. Convert.ToString
            // turns a null value into an empty string.
            string[] args = info.Properties == null ? new string[0] : info.Properties.Values.Select(v => Convert.ToString(v)).ToArray();
            // The error id falls back to InternalErrorType, then to "unspecified". The info stays
            // attached for callers that need the service's own details.
            var error = new TransactionStatusException(info.ErrorId ?? info.InternalErrorType ?? "unspecified", args) { ErrorInfo = info };
            // Only the service's ErrorId is tried here, not the fallback id. The status exception
            // is kept as the cause of the desktop error.
            DesktopUnavailableErrorType desktopError = DesktopUnavailableErrorType.fromErrorId(info.ErrorId);
            if (desktopError != null)
            {
                throw new DesktopUnavailableException(desktopError, error);
            }
            throw error;
        }
    }
}
