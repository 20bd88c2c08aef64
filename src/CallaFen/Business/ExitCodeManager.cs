/*
 * Turns a SpyExitCode into the text shown to the user through a fixed lookup that keeps no state.
 */
using CallaFen.Business.Enums;

namespace CallaFen.Business
{
    public static class ExitCodeManager
    {
        #region Methods

        public static string GetErrorMessage(SpyExitCode exitCode)
        {
            switch (exitCode)
            {
                case SpyExitCode.InvalidIpAddress:
                    return "IP Address is not valid.";

                case SpyExitCode.IpAddressNotProvided:
                    // The text only announces the local-address fallback; the fallback itself is
                    // not carried out here.
                    return "IP Address was not provided.\r\nThe program will use the local IP address.";

                case SpyExitCode.InvalidTcpPort:
                    return "TCP Port is not valid.";

                case SpyExitCode.TcpPortNotProvided:
                    return "TCP Port was not provided.";

                case SpyExitCode.InvalidParametersCount:
                    return "The number of parameters is invalid.";

                case SpyExitCode.InvalidPipeName:
                    return "The pipe name is invalid.";

                case SpyExitCode.PipeNameNotProvided:
                    return "The name for the Pipe Server was not provided.";

                case SpyExitCode.ExitBeforeEndOfDownload:
                    return "Exit before the end of the download";

                // ExitSuccessful is the one case that maps to a success text; every other listed
                // case describes a failure.
                case SpyExitCode.ExitSuccessful:
                    return "OK";

                case SpyExitCode.InvalidUsbSerialNumber:
                    return "The provided USB serial number is invalid.";

                case SpyExitCode.UsbSerialNumberNotProvided:
                    return "USB serial number was not provided.";

                case SpyExitCode.SynchrRemoteCommandWaitHandleNameNotProvided:
                    return "Remote Command Wait Handle Name not provided";

                // Any value without its own case gets this generic text instead of an exception,
                // so every SpyExitCode value, defined or not, returns some string.
                default:
                    return "Unknown Error.";
            }
        }

        #endregion
    }
}
