namespace DalbeNia.BooruClient.Enums
{
    /// <summary>
    /// Excellent is fixed at 4, so the number 3 has no member.
    /// </summary>
    enum BooruAPIHandlerQualityLevel
    {
        Bad, //Metadata not available
        ThirdParty, //Dynamic tracking, third party, blocks tracking or other unwanted stuff
        Acceptable, //No third party
        Excellent = 4 //No third party but consistent and existing headers 
    }
}
