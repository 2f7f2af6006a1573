/*
 * Defines four incrementer choices, pairing increase or decrease with first or last.
 */
namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public enum IncrementerOption
    {
        IncreaseFirst,
        DecreaseFirst,
        IncreaseLast,
        DecreaseLast
    }
}
