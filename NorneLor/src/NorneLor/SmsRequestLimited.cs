/*
 * Turns a throttled code request's retry header into a retry time. The service's hint is used when
 * it lies after now; otherwise the retry time is sixty seconds later.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorneLor {
    sealed class SmsRequestLimited : InvalidOperationException {
        internal readonly DateTime RetryAt;
        internal readonly bool HasServiceTime;

        internal SmsRequestLimited(RetryConditionHeaderValue header, DateTime now) : base("短信取码暂时受限。") {
            // An absolute date in the header is read first, as UTC.
            DateTime? retryAt = header == null || header.Date == null ? (DateTime?)null
                : header.Date.Value.UtcDateTime;
            // A positive delta overrides the date, and its sum is capped at MaxValue rather than
            // overflowing.
            if (header != null && header.Delta != null && header.Delta.Value > TimeSpan.Zero)
                retryAt = header.Delta.Value <= DateTime.MaxValue - now
                    ? now.Add(header.Delta.Value) : DateTime.MaxValue;
            HasServiceTime = retryAt != null && retryAt.Value > now;
            // With no usable hint, a now of 12:00:00 gives 12:01:00.
            RetryAt = HasServiceTime ? retryAt.Value : now.AddSeconds(60);
        }
    }
}
