// Stands in for the pilot client's plug-in API: only what the plug-in uses, written from its calls.
namespace RossCarlson.Vatsim.Vpilot.Plugins {
    /// <summary>
    /// A plug-in that the client creates and hands its broker to.
    /// </summary>
    public interface IPlugin {
        string Name { get; }

        void Initialize(IBroker broker);
    }
}
