/*
 * Generic factory contract whose Create method produces an instance of T.
 */
namespace CampaignEditor.StartupHelpers
{
    public interface IAbstractFactory<T>
    {
        T Create();
    }
}
