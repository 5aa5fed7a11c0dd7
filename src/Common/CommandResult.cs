/*
 * Turns an integer result code from a command run into an object whose Data carries one entry,
 * filled once by the constructor: code 0 stores UploadSuccessful = true, and any other code stores
 * Error as the UploadError name. A code with no matching UploadError member, say 999, stores
 * "999", as an enum's ToString gives for an undefined value. Comparison with an int, the cast back
 * to UploadError, Equals and GetHashCode all use Code alone, so Data never affects equality.
 */
using System.Collections;
using TuningLibrary.Common.Enumaration;

namespace DeviceManager.WPF.Common
{
    /// <summary>
    /// What a command run returned: its code (0 for success, else an UploadError), with Data holding
    /// "UploadSuccessful" or the failure's "Error".
    /// </summary>
    public class CommandResult
    {
        public CommandResult(int code)
        {
            Code = code;
            if (code == 0)
            {
                Data["UploadSuccessful"] = true;
            }
            else
            {
                Data["Error"] = ((UploadError)code).ToString();
            }
        }

        public int Code { get; private set; }

        public IDictionary Data { get; } = new Hashtable();

        public static bool operator ==(CommandResult result, int code)
        {
            return result.Code == code;
        }

        public static bool operator !=(CommandResult result, int code)
        {
            return result.Code != code;
        }

        public static explicit operator UploadError(CommandResult result)
        {
            return (UploadError)result.Code;
        }

        public override bool Equals(object obj)
        {
            return obj is CommandResult other && other.Code == Code;
        }

        public override int GetHashCode()
        {
            return Code;
        }
    }
}
