/*
 * Declares the WCF service contract for fetching a file by URL, either as a byte array with its
 * file name or as a stream.
 */
using System.IO;
using System.ServiceModel;

namespace RALNONO.Ge.ClickOnce.Intranet.Loader
{
	[ServiceContract]
    public interface IFileProviderService
    {
        #region IFileProvider members
        [OperationContract]
        void GetFile(string url, out byte[] file, out string fileName);

        [OperationContract]
        Stream GetFileByStream(string url);

        #endregion
    }
}
