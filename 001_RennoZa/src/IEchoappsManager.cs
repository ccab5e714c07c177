/*
 * Declares one call that returns template details for a link and key.
 */
namespace RennoZa
{
    public interface IEchoappsManager
    {
        string getTemplateDetails(int link, string key);
    }
}
