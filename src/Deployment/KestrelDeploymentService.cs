/*
 * Kestrel variant of DeploymentService in which every deployment operation ends in
 * NotImplementedException. The async overrides deliver it through their returned task, and the
 * synchronous override throws at the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using OBRIVIA.Updater.Models;
using Microsoft.Web.Administration;
using PostSharp.Aspects;

namespace OBRIVIA.Updater.Deployment;

public class KestrelDeploymentService : DeploymentService
{
    public async override Task<IEnumerable<string>> DeployNewVersionApplication()
    {
        await Task.Delay(100);
        throw new NotImplementedException("DeployNewVersion is not implemented in kestrel environments yet.");
    }

    public async override Task RelocateApplication(AppInstanceData companionApp, string newVersion)
    {
        await Task.Delay(100);
        throw new NotImplementedException("RelocateApplication is not implemented in kestrel environments yet.");
    }

    /// <summary>
    /// Unlike the async overrides, this one throws at the call site, not when a task is awaited.
    /// </summary>
    public override IEnumerable<string> DeployVersionApplication()
    {
        throw new NotImplementedException("DeployVersionApplication is not implemented in kestrel environments yet.");
    }

    public override async Task DeleteVersionApplication(string downloadedVersionPath)
    {
        // The helper throws before it returns any task, but because this method is async, that
        // exception is still captured into the task this method returns.
        await this.DeleteStagedVersionApplication(downloadedVersionPath);
    }

    private Task DeleteStagedVersionApplication(string downloadedVersionPath)
    {
        throw new NotImplementedException("DeleteStagedVersionApplication is not implemented in kestrel environments yet.");
    }
}
