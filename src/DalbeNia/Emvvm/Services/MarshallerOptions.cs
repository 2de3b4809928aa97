using System;
using Android.App;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// How the <see cref="Marshaller"/> reaches the UI.
    /// </summary>
    public class MarshallerOptions
    {
        /// <summary>
        /// Returns the activity in the foreground, whose UI thread runs marshalled work.
        /// </summary>
        public Func<Activity> GetCurrentActivityFn { get; set; }
    }
}
