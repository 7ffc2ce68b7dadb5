/*
 * Defines the platform's JSON reply envelope; the non-generic form carries string data.
 */
namespace ValraTra
{
    public class VMResult<T>
    {
        public bool result { get; set; }
        public short resultCode { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }
    public class VMResult:VMResult<string>
    {

    }
}
