namespace BranoNor.IntegrationAgent.Console.Dto
{
    /// <summary>
    /// The envelope of every platform response; Error is filled when Success is false.
    /// </summary>
    public class AjaxResponse<T>
    {
        public bool Success { get; set; }
        public T Result { get; set; }
        public ErrorInfo Error { get; set; }
    }

    public class ErrorInfo
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
