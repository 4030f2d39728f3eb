// Stand-in for the pen service's COM interop types (Anoto.Notification): what a receiver of pen data implements.
namespace Anoto.Notification
{
    public interface IDataReceiver
    {
        void Notify(string category, object data);
        string Category { get; }
    }
}
