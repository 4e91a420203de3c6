/*
 * Checks an incoming message header in three steps and returns the first failure: a device id
 * mismatch, then a stream with no known function, then an unknown function within a known stream.
 * A stream/function pair counts as known if a responser is defined for it or it is handled as an
 * external trigger event.
 */
using System.Linq;
using SecsGem.Core.EnumData;
using SecsGem.Core.Responser;
using SecsGem.Core.Utility;

namespace SecsGem.Core.Validator
{
    public static class ValidatorFactory
    {
        /// <summary>
        /// The message is not used, and DeviceId starts at 0, so only device id 0 passes until the
        /// caller sets it.
        /// </summary>
        public static SecsMessageValidator CreateValidator(SecsMessage msg) => new SecsMessageValidator();
    }

    public class SecsMessageValidator
    {
        public ushort DeviceId { get; set; }

        /// <summary>
        /// S9F1 wrong device id, S9F3 unknown stream, S9F5 unknown function
        /// </summary>
        public ValidateType Validate(SecsMessage msg)
        {
            if (msg.Header.DeviceId != DeviceId)
            {
                return ValidateType.UnrecognizedDeviceId;
            }
            // A stream is unknown only if none of functions 0 to 255 is known, so stream 1 with
            // one known function gives UnrecognizedFunction for any other function.
            if (!Enumerable.Range(0, 256).Any(function => IsKnown(msg.Header.Stream, function)))
            {
                return ValidateType.UnrecognizedStream;
            }
            return IsKnown(msg.Header.Stream, msg.Header.Function) ? ValidateType.Pass : ValidateType.UnrecognizedFunction;
        }

        private static bool IsKnown(int stream, int function)
        {
            return ResponserFactory.IsDefined(stream, function) || ExternalMessageUtil.IsTriggerEventHandle(stream, function);
        }
    }
}
