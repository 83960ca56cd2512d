/*
 * Holds the token being edited and revalidates it on every set, so TokenError is empty for a valid
 * token and holds the rule's message otherwise; IsTokenValid is read from that text.
 */
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using ReactiveUI;

namespace Plugin.EvbeNor.App.Wpf.ViewModels
{
    /// <summary>
    ///     Модель окна настройки BiT: токен и текст его ошибки (пустой, если токен верен)
    /// </summary>
    public class BeInTouchConfiguratorViewModel : ReactiveObject
    {
        private readonly BitTokenValidationRule _tokenRule = new BitTokenValidationRule();
        private string _token;
        private string _tokenError = string.Empty;

        public BeInTouchConfiguratorViewModel(string token)
        {
            // Set through the property so the initial token is validated too; a null or empty
            // token shows its error at once.
            Token = token;
        }

        public string Token
        {
            get => _token;
            set
            {
                this.RaiseAndSetIfChanged(ref _token, value);
                var result = _tokenRule.Validate(value);
                TokenError = result.IsValid ? string.Empty : result.ErrorContent as string ?? string.Empty;
            }
        }

        public string TokenError
        {
            get => _tokenError;
            private set => this.RaiseAndSetIfChanged(ref _tokenError, value);
        }

        public bool IsTokenValid => string.IsNullOrEmpty(TokenError);
    }
}
