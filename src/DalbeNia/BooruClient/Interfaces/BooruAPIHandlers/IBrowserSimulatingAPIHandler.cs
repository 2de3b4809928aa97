/*
 * Extends the preload-limit contract with a user agent string and a SimulateBrowsingTo call.
 */
using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    interface IBrowserSimulatingAPIHandler : IDataSavingOverridingAPIHandler
    {
        string FakeUserAgent { get; }

        void SimulateBrowsingTo(Uri uri);
    }
}
