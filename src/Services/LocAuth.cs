/*
 * Supplies translated labels for the password show/hide toggle by passing one nested table to
 * Loc.Register when the module loads. The outer key is a language code and the inner table maps
 * each message key to its text. All twelve languages carry exactly two keys, auth.showPassword and
 * auth.hidePassword.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Login/register eye-toggle accessibility strings (<c>auth.showPassword</c> /
/// <c>auth.hidePassword</c>), registered through <see cref="Loc.Register"/>
/// for all supported languages.
/// </summary>
internal static class LocAuth
{
    /// <summary>
    /// The ModuleInitializer attribute makes the runtime call Init once, before other code in this
    /// module is first entered, so no caller has to invoke it. Entries use indexer initializers, so
    /// a key written twice in one language keeps the later text instead of throwing. These
    /// dictionaries use the default ordinal, case-sensitive comparer, so keys that differ only in
    /// case, such as auth.showPassword and auth.showpassword, are distinct entries. To add a
    /// language, add one more outer entry that carries both keys.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Loc.Register(new Dictionary<string, Dictionary<string, string>>
    {
        // -- en
        ["en"] = new()
        {
            ["auth.showPassword"] = "Show password",
            ["auth.hidePassword"] = "Hide password",
        },
        // -- de
        ["de"] = new()
        {
            ["auth.showPassword"] = "Passwort anzeigen",
            ["auth.hidePassword"] = "Passwort verbergen",
        },
        // -- es
        ["es"] = new()
        {
            ["auth.showPassword"] = "Mostrar contraseña",
            ["auth.hidePassword"] = "Ocultar contraseña",
        },
        // -- pt
        ["pt"] = new()
        {
            ["auth.showPassword"] = "Mostrar senha",
            ["auth.hidePassword"] = "Ocultar senha",
        },
        // -- ru
        ["ru"] = new()
        {
            ["auth.showPassword"] = "Показать пароль",
            ["auth.hidePassword"] = "Скрыть пароль",
        },
        // -- zh
        ["zh"] = new()
        {
            ["auth.showPassword"] = "显示密码",
            ["auth.hidePassword"] = "隐藏密码",
        },
        // -- hi
        ["hi"] = new()
        {
            ["auth.showPassword"] = "पासवर्ड दिखाएं",
            ["auth.hidePassword"] = "पासवर्ड छुपाएं",
        },
        // -- ar
        ["ar"] = new()
        {
            ["auth.showPassword"] = "إظهار كلمة المرور",
            ["auth.hidePassword"] = "إخفاء كلمة المرور",
        },
        // -- fa
        ["fa"] = new()
        {
            ["auth.showPassword"] = "نمایش رمز عبور",
            ["auth.hidePassword"] = "پنهان کردن رمز عبور",
        },
        // -- ur
        ["ur"] = new()
        {
            ["auth.showPassword"] = "پاس ورڈ دکھائیں",
            ["auth.hidePassword"] = "پاس ورڈ چھپائیں",
        },
        // -- vi
        ["vi"] = new()
        {
            ["auth.showPassword"] = "Hiện mật khẩu",
            ["auth.hidePassword"] = "Ẩn mật khẩu",
        },
        // -- ka
        ["ka"] = new()
        {
            ["auth.showPassword"] = "პაროლის ჩვენება",
            ["auth.hidePassword"] = "პაროლის დამალვა",
        },
    });
}
