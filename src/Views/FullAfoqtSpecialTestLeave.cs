/*
 * Decides whether leaving a subtest may go ahead. It returns true at once when no full run is
 * active or no subject is current, and false with no prompt when there is no XamlRoot. Otherwise
 * it asks the user, naming the saved components and the current one.
 */
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;

namespace AFOQTTBASPrep.Views;

/// <summary>Leave confirmation while a full AFOQT multi-subtest session is running.</summary>
internal static class FullAfoqtSpecialTestLeave
{
    public static async Task<bool> ShouldExitSubtestAsync(XamlRoot? xamlRoot)
    {
        if (!FullAfoqtRunContext.IsActive || FullAfoqtRunContext.CurrentSubject is null)
        {
            return true;
        }

        if (xamlRoot is null)
        {
            return false;
        }

        var message = FullAfoqtExitCopy.InProgressLeaveMessage(
            FullAfoqtRunContext.SavedComponentTitles(),
            FullAfoqtRunContext.CurrentComponentTitle());

        return await FullAfoqtLeaveDialog.ConfirmLeaveAsync(xamlRoot, message);
    }
}
