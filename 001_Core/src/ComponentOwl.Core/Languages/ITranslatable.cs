namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// A control that translates its own texts.
    /// </summary>
    public interface ITranslatable
    {
        void Translate(string groupName);
    }
}
