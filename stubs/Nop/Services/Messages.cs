// Stands in for nopCommerce's Nop.Services.Messages.INotificationService (admin page notifications).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public partial class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    public bool Encode { get; set; }
}

/// <summary>
/// Notifications are kept in TempData under <see cref="NotificationService.TempDataKey"/> (a JSON list of NotifyData)
/// for the host layout to show on the next page; without a request they are kept in <see cref="NotificationService.Notifications"/>
/// </summary>
public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}

public partial class NotificationService : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor = null, ITempDataDictionaryFactory tempDataDictionaryFactory = null)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    /// <summary>
    /// Notifications made in this scope
    /// </summary>
    public List<NotifyData> Notifications { get; } = new();

    /// <summary>
    /// Reads (and removes) the notifications kept in TempData
    /// </summary>
    public static IList<NotifyData> TakeNotifications(ITempDataDictionary tempData)
    {
        return tempData?[TempDataKey] is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>()
            : new List<NotifyData>();
    }

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode)
    {
        var data = new NotifyData { Type = type, Message = message, Encode = encode };
        Notifications.Add(data);

        var context = _httpContextAccessor?.HttpContext;
        if (context == null || _tempDataDictionaryFactory == null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData.Peek(TempDataKey) is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>()
            : new List<NotifyData>();
        messages.Add(data);
        tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Success, message, encode);
    }

    public virtual void WarningNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Warning, message, encode);
    }

    public virtual void ErrorNotification(string message, bool encode = true)
    {
        PrepareTempData(NotifyType.Error, message, encode);
    }
}
