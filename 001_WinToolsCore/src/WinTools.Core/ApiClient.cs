using System;
using System.Net;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;

namespace WinTools.Core;

public class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string? Code { get; }
    public ApiException(HttpStatusCode status, string? code, string message) : base(message)
    {
        Status = status; Code = code;
    }
    public bool Unauthorized => Status == HttpStatusCode.Unauthorized;
    public bool DayLimit => Code == "day_limit";
}
