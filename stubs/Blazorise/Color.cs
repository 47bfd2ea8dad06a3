// Stands in for Blazorise's Color: the Bootstrap colour names that the pages use.
namespace Blazorise
{
    public enum Color
    {
        Success,
        Secondary,
        Info,
        Danger,
    }
}
