/*
 * Options for handling a file that already exists at the restore target.
 */
namespace DraviFen
{
    public enum RestoreExistFileOption
    {
        rename_new,
        rename_old,
        overwrite,
        skip
    }
}
