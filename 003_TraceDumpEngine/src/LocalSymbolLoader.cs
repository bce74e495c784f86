/*
 * Ties the native local symbols to this object's lifetime: construction reloads them and Dispose
 * frees them, so a using block scopes their use.
 */
using System;
            
namespace TraceDumpEngine
{
    public class LocalSymbolLoader : IDisposable
    {
        public LocalSymbolLoader()
        {
            NativeMethods.ReloadLocalSymbols();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                NativeMethods.FreeLocalSymbols();
            }
        }
        #endregion
    }
}
