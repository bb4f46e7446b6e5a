/// <summary>
/// One central-directory entry of a remote container, as FetchIndex reads it. DataOffset stays
/// -1 until ResolveMemberDataOffset has read the local header.
/// </summary>
internal sealed class RemoteContainerMember
{
    public string Name;
    public ushort Method;
    public long CompSize;
    public long UncompSize;
    public long LocalHeaderOffset;
    public long DataOffset = -1;
}
