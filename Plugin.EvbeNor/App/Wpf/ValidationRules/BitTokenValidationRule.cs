/*
 * Validates a token in order: null or empty fails with the empty-token message, any whitespace
 * anywhere fails with the whitespace message, and anything else passes.
 */
using System.Linq;

namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    /// <summary>
    ///     Проверка токена BiT: не пустой и без пробельных символов
    /// </summary>
    public class BitTokenValidationRule
    {
        public const string EmptyTokenError = "Токен BiT не задан";
        public const string WhiteSpaceTokenError = "Токен BiT не должен содержать пробелов";

        public BitTokenValidationResult Validate(object value)
        {
            // Any value is checked via ToString; "ab c" fails on the space, and tabs or line
            // breaks fail the same way.
            var token = value?.ToString();

            if (string.IsNullOrEmpty(token))
            {
                return new BitTokenValidationResult(false, EmptyTokenError);
            }

            if (token.Any(char.IsWhiteSpace))
            {
                return new BitTokenValidationResult(false, WhiteSpaceTokenError);
            }

            return BitTokenValidationResult.ValidResult;
        }
    }
}
