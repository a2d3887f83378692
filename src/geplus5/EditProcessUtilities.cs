/*
 * Turns a run status code into the line shown for the run; codes 0 to 4 each have their own text,
 * and any other code reads as unknown.
 */
namespace geplus5
{
    public class EditProcessUtilities
    {
        /// <summary>
        /// The text for a run status code of the run library.
        /// </summary>
        public static string GetRunStatusFromCode(int code)
        {
            switch (code)
            {
                case 0:
                    return "Edits run status: not run";
                case 1:
                    return "Edits run status: running";
                case 2:
                    return "Edits run status: completed";
                case 3:
                    return "Edits run status: halted";
                case 4:
                    return "Edits run status: failed with system errors";
                // Any code outside 0 to 4, negative ones included, lands here instead of throwing.
                default:
                    return "Edits run status: unknown";
            }
        }
    }
}
