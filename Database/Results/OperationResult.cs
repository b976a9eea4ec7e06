/*
 * A result flag for operations; Ok() builds one with Success set to true.
 */
namespace Database.Results
{
    public class OperationResult
    {
        public bool Success { get; init; }
        public static OperationResult Ok() => new OperationResult { Success = true };
    }
}
