/*
 * Holds a country as an immutable value of three strings: identifier, name and phone code.
 */
namespace DorlaZo.Mobile.Services;

/// <summary>
/// Two instances compare equal when all three strings match.
/// </summary>
public sealed record Country(string Id, string Name, string PhoneCode);
