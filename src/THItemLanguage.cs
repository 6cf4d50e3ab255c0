/*
 * Three item languages numbered in order: PrimordialCode 0, PrimordialScript 1, Vykhya 2.
 */
namespace WelveRex
{
    public enum THItemLanguage
    {
        PrimordialCode,
        PrimordialScript,
        Vykhya,
    }
}
