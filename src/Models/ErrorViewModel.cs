/*
 * Carries the request id for the error view, shown only when present.
 */
using System;

namespace PhotoUploader.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);
    }
}
