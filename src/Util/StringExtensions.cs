namespace BranoNor.Core.Shared.Util
{
    public static class StringExtensions
    {
        /// <summary>
        /// Keeps the digits only: "12.345.678/0001-90" gives "12345678000190".
        /// </summary>
        public static string CleanCNPJ(this string value)
        {
            return new string(value.Where(char.IsDigit).ToArray());
        }
    }
}
