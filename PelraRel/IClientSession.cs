namespace PelraRel
{
    // The session facts the UI coordinator needs.
    internal interface IClientSession
    {
        bool Loopt { get; }
        bool Start { get; }
        string AccountProfile { get; }
    }
}
