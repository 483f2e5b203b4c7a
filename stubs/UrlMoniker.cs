// Stand-in for the URL moniker that the browser makes for a link: it only gives back the URL
// that it was made with as its display name, which is all CustomDownloadManager asks of it.
using System;
using System.Runtime.InteropServices.ComTypes;

namespace CustDMExt
{
    /// <summary>
    /// Every member but GetDisplayName throws NotImplementedException in this stub, whereas the
    /// browser's URL moniker implements binding, comparison and persistence.
    /// </summary>
    public class UrlMoniker : IMoniker
    {
        private readonly string url;

        public UrlMoniker(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// The bind context and left moniker are ignored here; the display name is just the
        /// constructor's string.
        /// </summary>
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName)
        {
            ppszDisplayName = url;
        }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult) => throw new NotImplementedException();
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) => throw new NotImplementedException();
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) => throw new NotImplementedException();
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) => throw new NotImplementedException();
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) => throw new NotImplementedException();
        public void GetClassID(out Guid pClassID) => throw new NotImplementedException();
        public void GetSizeMax(out long pcbSize) => throw new NotImplementedException();
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out FILETIME pFileTime) => throw new NotImplementedException();
        public void Hash(out int pdwHash) => throw new NotImplementedException();
        public void Inverse(out IMoniker ppmk) => throw new NotImplementedException();
        public int IsDirty() => throw new NotImplementedException();
        public int IsEqual(IMoniker pmkOtherMoniker) => throw new NotImplementedException();
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) => throw new NotImplementedException();
        public int IsSystemMoniker(out int pdwMksys) => throw new NotImplementedException();
        public void Load(IStream pStm) => throw new NotImplementedException();
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) => throw new NotImplementedException();
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) => throw new NotImplementedException();
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) => throw new NotImplementedException();
        public void Save(IStream pStm, bool fClearDirty) => throw new NotImplementedException();
    }
}
