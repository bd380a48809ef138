/*
 * Registers the one error code this service returns for missing or invalid configuration.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.NoSqlDatabase
{
    internal static class ErrorCodes
    {
        public static readonly ErrorCode InvalidConfiguration =
            ErrorCode.Register("NoSqlDatabase", "InvalidConfiguration");
    }
}
