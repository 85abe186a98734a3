using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// What `garsania update` was asked to apply: a service, a version, and whether to pin it.
    /// </summary>
    public sealed class UpdateTarget
    {
        /// <summary>A Docker repository (prom/alertmanager) or an image reference (alpine:3.19, apache/spark:latest).</summary>
        public string Service = "";
        /// <summary>A release version (2.4.11.0), or for a single service an image tag.</summary>
        public string Version = "";
        /// <summary><c>garsania update --pin</c>: hold the new versions against future updates.</summary>
        public bool Pin;
    }

    /// <summary>
    /// One data folder of a Core Hub backup: where it comes from and where it goes.
    /// </summary>
    public sealed class DataSource
    {
        public bool Named;
        public string Source = "";
        public string Target = "";
        public string Name = "";
    }

    /// <summary>
    /// The plan of a Core Hub data backup: the folders to copy, their size and the free space
    /// at the target (-1 when it was not measured).
    /// </summary>
    public sealed class DataBackupPlan
    {
        public List<DataSource> Sources = new List<DataSource>();
        /// <summary>Folders that were expected but not found.</summary>
        public List<string> Missing = new List<string>();
        public long Bytes;
        /// <summary>
        /// -1 marks free space that was not measured, kept apart from a measured 0.
        /// </summary>
        public long FreeBytes = -1;
        public string Root = "";
    }
}
