internal sealed partial class ItemWithId : BaseValue
{
    private int _id;

    /// <summary>
    /// Runs the private parameterless constructor first, then stores the id.
    /// </summary>
    public ItemWithId(int id) : this()
    {
        _id = id;
    }

    private ItemWithId()
    {
    }
}
