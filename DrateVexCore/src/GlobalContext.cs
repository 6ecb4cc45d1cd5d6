/*
 * Static, process-wide state: fixed API version, requester id, test and production base URLs, and
 * the current ApiRequest and Settings, which stay null until assigned.
 */
using Evnovo.Api.Http;
using DrateVex.Core.Models;
using System;

namespace DrateVex.Core
{
    public static class GlobalContext
    {
        public static string ApiVersion = "21";
        public static Guid ApiRequesterId = Guid.Parse("00000000-0000-0000-0000-000000000000");
        public static string TestApiUrl = "http://api-test.service.example";
        public static string ProductionApiUrl = "https://api.service.example";

        public static ApiRequest ApiRequest { get; set; }

        public static Settings Settings { get; set; }
    }
}
