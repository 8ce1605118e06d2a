/*
 * Contract for typed settings: PropertyName names the setting to read, and Populate parses the
 * command output.
 */
namespace IXVEVO.ClientManagement
{
    internal interface IClientManagementSetting
    {
        string PropertyName { get; }
        IClientManagementSetting Populate(string clientManagementResult);
    }
}
