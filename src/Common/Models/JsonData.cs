namespace Common.Models
{
    /// <summary>
    /// Base of the models that are exchanged as JSON through Newtonsoft.
    /// </summary>
    public abstract class JsonData<T>
    {
    }
}
