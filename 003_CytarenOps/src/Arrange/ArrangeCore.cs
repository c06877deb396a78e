using System;
using System.IO.Compression;
using System.Text.Json;
using Cytaren.Formats;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    /// <summary>Passes reported progress on to a delegate.</summary>
    internal sealed class Told : IProgress<double>
    {
        /// <summary>
        /// Every Report goes straight to this delegate on the caller's thread, with nothing
        /// buffered or skipped.
        /// </summary>
        private readonly Action<double> to;
        public Told(Action<double> to) { this.to = to; }
        public void Report(double value) { to(value); }
    }

    /// <summary>The tower as last sketched, and whether its place is still being worked out.</summary>
    internal sealed class TowerShown
    {
        public Box? Body;
        public bool Pending;
    }

}
