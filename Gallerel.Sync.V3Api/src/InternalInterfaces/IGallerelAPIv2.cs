namespace Gallerel.Sync.V3Api.InternalInterfaces
{
    /// <summary>
    /// Marks the provider that sends a call (the sender given to Execute).
    /// </summary>
    public interface IGallerelAPIv2
    {
    }
}
