namespace Zensavex.Application.Services.Automation.Setup;

public interface IWorkflowSetupSession
{
}
