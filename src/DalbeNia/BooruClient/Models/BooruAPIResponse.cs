/*
 * Carries the outcome of one booru API request: a response type, any image items and an exception.
 * The status message is that exception's message, or empty when none is set.
 */
using System;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models
{
    public class BooruAPIResponse
    {
        public string StatusMessage
        {
            get
            {
                if (Exception is null)
                {
                    return string.Empty;
                }

                return Exception!.Message;
            }
        }

        public ResponseType ResponseType { get; set; }

        public ImageDataItem[] Items { get; set; }

        public Exception Exception { get; set; }
    }
}
