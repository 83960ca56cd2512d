namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    /// <summary>
    ///     Результат проверки токена BiT (не тип WPF: проверка идёт и там, где WPF нет)
    /// </summary>
    public class BitTokenValidationResult
    {
        public BitTokenValidationResult(bool isValid, object errorContent)
        {
            IsValid = isValid;
            ErrorContent = errorContent;
        }

        public bool IsValid { get; }

        public object ErrorContent { get; }

        /// <summary>
        /// A new instance on each access, with no error content.
        /// </summary>
        public static BitTokenValidationResult ValidResult => new BitTokenValidationResult(true, null);
    }
}
