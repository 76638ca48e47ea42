/*
 * Enumerations for the kind of deployment action and the severity of a status entry.
 */
namespace CymeVio.DeploymentHistory
{
    public enum DeploymentType
    {
        Install,
        Uninstall,
        Update
    }

    public enum StatusType
    {
        None,
        Error,
        Warning,
        Information
    }
}
