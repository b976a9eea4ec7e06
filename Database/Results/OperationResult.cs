namespace Database.Results
{
    public class OperationResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
        public static OperationResult Ok() => new OperationResult { Success = true };
        public static OperationResult Fail(string message) => new OperationResult { Success = false, Message = message };
    }
}
