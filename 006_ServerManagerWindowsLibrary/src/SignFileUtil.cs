/*
 * Wraps a file's name and bytes in a CMS signed message written beside it with a ".signed" suffix,
 * and reverses that by verifying the signature and restoring the file. Sign builds a payload of a
 * version byte, the length-prefixed file name and the raw content, then signs it with the payload
 * embedded; Extract decodes, checks the signature and reads the same three fields back in that
 * order.
 */
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ServerManagerLibrary;
using XPlatformShared;
using VersionException = XPlatformShared.VersionException;
using XPlatformShared.IO;

namespace ServerManagerWindowsLibrary
{
    public static class SignFileUtil
    {
        /// <summary>
        /// Payload format version; Extract rejects zero and anything higher.
        /// </summary>
        private const byte VERSION_1 = 1;

        /// <summary>
        /// The certificate argument is a certificate file opened with the password, and it must
        /// hold a private key for ComputeSignature to sign.
        /// </summary>
        public static string Sign(string certificate, string password, string outputFileName) {
            var originalContent = File.ReadAllBytes(outputFileName);

            byte[] result;

            using (var stream = new MemoryStream()) {
                var binaryWriter = new BinaryWriter(stream);

                binaryWriter.Write(VERSION_1);
                binaryWriter.Write(new FileInfo(outputFileName).Name);
                // Written without a length prefix, so Extract treats everything after the name as
                // content; a 10-byte app.zip gives 1 + 1 + 7 + 10 = 19 payload bytes.
                binaryWriter.Write(originalContent);

                result = stream.ToArray();
            }

            var x509Certificate2 = new X509Certificate2(certificate, password);
            var signer = new CmsSigner(x509Certificate2);

            var signedCms = new SignedCms(new ContentInfo(result));
            // The payload stays attached inside the message, which is why Extract needs only the
            // .signed file.
            signedCms.ComputeSignature(signer, true);

            var signedOutput = outputFileName + ".signed";

            var encodedSignedCms = signedCms.Encode();

            using (var fileStream = XFile.Open(signedOutput, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var binaryWriter = new BinaryWriter(fileStream, System.Text.Encoding.UTF8);
                binaryWriter.Write(encodedSignedCms);
            }

            return signedOutput;
        }

        public static string Extract(string signedFileName) {
            var fileInfo = new FileInfo(signedFileName);
            return Extract(signedFileName, fileInfo.Directory.FullName);
        }

        public static string Extract(string signedFileName, string outputDirectory) {
            var encodedData = File.ReadAllBytes(signedFileName);

            var signedCms = new SignedCms();
            signedCms.Decode(encodedData);

            // Passing true checks the signature alone, without building or validating the
            // certificate chain.
            signedCms.CheckSignature(true);

            var recoveredData = signedCms.ContentInfo.Content;

            using (var stream = new MemoryStream()) {
                stream.Write(recoveredData, 0, recoveredData.Length);
                stream.Seek(0, SeekOrigin.Begin);

                var binaryReader = new BinaryReader(stream, System.Text.Encoding.UTF8);
                var version = binaryReader.ReadByte();
                if (version > VERSION_1 || version == 0) {
                    throw new VersionException(signedFileName, version);
                }

                var fileName = binaryReader.ReadString();
                // Rejects empty names, dot segments and names with directory parts, so the file is
                // written directly into outputDirectory.
                if (fileName.Length == 0 || fileName == "." || fileName == ".." || fileName != Path.GetFileName(fileName)) {
                    throw new InvalidDataException("Invalid file name in signed content of " + signedFileName);
                }

                // Takes whatever follows the name: 19 - 9 = 10 bytes in the Sign example.
                var originalContent = binaryReader.ReadBytes(recoveredData.Length - (int)stream.Position);

                var extractedFilePath = outputDirectory + @"\" + fileName;

                // Overwrites any existing file of that name.
                File.WriteAllBytes(extractedFilePath, originalContent);

                return extractedFilePath;
            }
        }
    }
}
