/// <summary>
/// Lets a type expose a single read-only boolean named Flag.
/// </summary>
internal interface IFlagged
{
    bool Flag { get; }
}
