/*
 * Role names, policy names and login-step values shared across the program.
 */
namespace Pelnoro.Shared.Auth;

public static class AppRoles
{
    /// <summary>
    /// These are const, so their values are compiled into every referencing assembly.
    /// </summary>
    public const string Admin = "ADMIN";
    public const string Operativo = "OPERATIVO";
    public const string SolaLettura = "SOLA_LETTURA";
    /// <summary>
    /// Concatenation yields the comma-separated list "ADMIN,OPERATIVO,SOLA_LETTURA".
    /// </summary>
    public const string UtenteAutenticato = Admin + "," + Operativo + "," + SolaLettura;
    /// <summary>
    /// Same comma-separated form, omitting SolaLettura.
    /// </summary>
    public const string UtenteConScrittura = Admin + "," + Operativo;
}

public static class AppPolicies
{
    public const string Amministratore = "Amministratore";
    public const string ScritturaDati = "ScritturaDati";
    public const string DatiReali = "DatiReali";
}

public enum LoginNextStep
{
    Authenticated,
    PasswordChangeRequired,
    MfaSetupRequired,
    MfaVerificationRequired
}
