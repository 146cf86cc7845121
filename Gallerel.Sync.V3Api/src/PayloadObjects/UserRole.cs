/*
 * Maps user roles to fixed numbers 2 to 6, so default(UserRole), which is 0, names no role.
 */
namespace Gallerel.Sync.V3Api.PayloadObjects {
    public enum UserRole {
        Downloader = 2,
        Collaborator = 3,
        Manager = 4,
        Owner = 5,
        ViewerOnly = 6,
    }
}
