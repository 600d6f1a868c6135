/*
 * Serializable, read-only snapshot of a ClickOnce progress report: percentage, bytes done and
 * total, deployment state and file group. WrappedApplicationDeployment builds one from each
 * DeploymentProgressChangedEventArgs its forwarders receive, for update progress and for
 * file-group progress alike.
 */
using System;
using System.Deployment.Application;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    [Serializable]
    public class SerializableProgressChangedEventArgs : EventArgs
    {
        private int progressPercentage;
        private long bytesCompleted;
        private long bytesTotal;
        private DeploymentProgressState state;
        private string group;

        public int ProgressPercentage { get { return progressPercentage; } }
        public long BytesCompleted { get { return bytesCompleted; } }
        public long BytesTotal { get { return bytesTotal; } }
        public DeploymentProgressState State { get { return state; } }
        public string Group { get { return group; } }

        /// <summary>
        /// Leaves the numbers at 0, Group null and State at the enum's zero value.
        /// </summary>
        public SerializableProgressChangedEventArgs() { }

        public SerializableProgressChangedEventArgs(int progressPercentage, long bytesCompleted, long bytesTotal, DeploymentProgressState state, string group)
        {
            this.progressPercentage = progressPercentage;
            this.bytesCompleted = bytesCompleted;
            this.bytesTotal = bytesTotal;
            this.state = state;
            this.group = group;
        }

        /// <summary>
        /// Values are copied as reported, with no check that BytesCompleted stays within BytesTotal
        /// or that the percentage lies in any range.
        /// </summary>
        public SerializableProgressChangedEventArgs(DeploymentProgressChangedEventArgs e)
        {
            this.progressPercentage = e.ProgressPercentage;
            this.bytesCompleted = e.BytesCompleted;
            this.bytesTotal = e.BytesTotal;
            this.state = e.State;
            this.group = e.Group;
        }
    }
}
