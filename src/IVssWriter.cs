/*
 * Writer lifecycle contract: Initialize and Uninitialize, plus Dispose from IDisposable.
 */
using System;

namespace LANDETRO.VSS
{
    public interface IVssWriter : IDisposable
    {
        void Initialize();
        void Uninitialize();
    }
}
