/*
 * Holds a deployment object's type together with its GUID as a plain settable pair, with no logic
 * of its own.
 */
using System;
using Microsoft.SharePoint.Deployment;

namespace ObteZo.SharePoint.Service.DataOperation
{
    /// <summary>
    /// Deployment Object Info
    /// </summary>
    internal class DeploymentObjectInfo
    {
        public SPDeploymentObjectType DeploymentObjectType { get; set; }
        public Guid ObjectGuid { get; set; }
    }
}
