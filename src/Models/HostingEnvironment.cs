/*
 * Names the hosting environments an application can run under.
 */
namespace OBRIVIA.Updater.Models
{
    public enum HostingEnvironment
    {
        IIS = 0,
        Kestrel = 1,
        Docker = 2,
    }
}
