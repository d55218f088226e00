/*
 * Stages of a restore task, with failure states for discovery and processing.
 */
namespace DraviFen
{
    public enum RestoreTaskStaus
    {
        created, discovering, discover_failed, processing, process_failed, completed 
    }
}
