/*
 * Kinds of location a restore can write files to.
 */
namespace DraviFen
{
    public enum RestoreLocationType
    {
        original, downloads, desktop, other
    }
}
