namespace DalbeNia.Common.Interfaces
{
    /// <summary>
    /// An object saved as JSON that keeps the JSON it was last saved as, so unchanged saves are skipped.
    /// </summary>
    public interface IStatefulAsJson
    {
        /// <summary>The JSON last saved or loaded, or null to force the next save.</summary>
        string StateJson { get; set; }
    }
}
