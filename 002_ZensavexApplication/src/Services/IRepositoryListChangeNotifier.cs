/*
 * Pairs a payload-free RepositoriesChanged event with a parameterless NotifyChanged call.
 */
namespace Zensavex.Application.Services;

public interface IRepositoryListChangeNotifier
{
    event EventHandler? RepositoriesChanged;
    void NotifyChanged();
}
