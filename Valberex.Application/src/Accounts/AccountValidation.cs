namespace Valberex.Application.Accounts;

/// <summary>
/// Checks sign-up and sign-in fields before they are sent. Null means valid; otherwise the Polish
/// message for the player.
/// </summary>
public static class AccountValidation
{
    public static string? PasswordError(string? password) =>
        password is null || password.Length is < 12 or > 128 ? "Hasło musi mieć od 12 do 128 znaków." : null;

    public static string? RegistrationError(RegisterRequest request)
    {
        var name = request.Username ?? "";
        if (name.Length is < 3 or > 32 || name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return "Nazwa gracza musi mieć od 3 do 32 znaków, bez spacji.";
        var email = request.Email ?? "";
        var at = email.IndexOf('@');
        if (email.Length > 254 || at < 1 || at != email.LastIndexOf('@') || !email[(at + 1)..].Contains('.') ||
            email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return "Podaj poprawny adres e-mail.";
        return PasswordError(request.Password);
    }
}
