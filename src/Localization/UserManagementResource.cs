/*
 * Empty marker type naming this module's localization resource.
 */
namespace Melteria.UserManagement.Localization;

public class UserManagementResource;
