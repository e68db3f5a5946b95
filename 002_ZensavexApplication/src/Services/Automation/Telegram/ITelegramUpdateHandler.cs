/*
 * Handles one Telegram update along with its configuration; the returned task signals only
 * completion.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Telegram;

public interface ITelegramUpdateHandler
{
    Task HandleAsync(TelegramUpdate update, TelegramConfiguration configuration,
        CancellationToken cancellationToken);
}
