/*
 * Four delivery outcomes; Sent is zero, so an unset value reads Sent.
 */
namespace Zensavex.Application.Services.Automation.Telegram;

public enum TelegramDeliveryState
{
    Sent,
    AlreadySent,
    Unknown,
    NotConfigured,
}
