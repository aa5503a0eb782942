namespace DentalConfig.FileFilters
{
    /// <summary>
    /// One group of file filters named in the upload settings; this library reads none of it.
    /// </summary>
    public class FilterGroup
    {
    }
}
