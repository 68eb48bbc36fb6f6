/*
 * Holds an action's outcome: a success flag, a code and a message, with null turned into an empty
 * string; Fail pairs false with the code ERROR.
 */
namespace MelbeVo
{
    internal sealed class CoreResult
    {
        public CoreResult(bool ok, string code, string message)
        {
            Ok = ok;
            Code = code;
            Message = message ?? "";
        }

        public bool Ok { get; }
        public string Code { get; }
        public string Message { get; }

        public static CoreResult Fail(string message)
        {
            return new CoreResult(false, "ERROR", message);
        }
    }
}
