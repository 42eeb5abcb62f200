/// <summary>Base class of the id-carrying values such as ItemWithId.</summary>
internal abstract class BaseValue
{
}
