/*
 * Validates a TLS server certificate through a method shaped like a
 * RemoteCertificateValidationCallback. A name mismatch or a missing certificate always fails by
 * throwing. Chain errors fail only when chain validation is enabled. Otherwise the certificate's
 * details are logged at debug level and the connection is accepted. The chain flag and the
 * optional log sink are fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
	public class BaseTcpClient
	{
		private readonly bool validateChain;

		private readonly Action<Level, string> Log;

		public BaseTcpClient(bool validateChain, Action<Level, string> log = null)
		{
			this.validateChain = validateChain;

			Log = log;
		}

		public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
				throw new Exception(Resources.CERTIFICATE_MONITOR_TCP_CERTIFICATE_NAME_MISMATCH);
			
			if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
				throw new Exception(Resources.CERTIFICATE_MONITOR_TCP_CERTIFICATE_NOT_AVAILABLE);

			// When validateChain is false, chain errors are ignored and control falls through to
			// logging and returning true.
			if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors) && validateChain)
			{
				List<string> errors = new List<string>();

				// Each chain status other than NoError becomes one error line that pairs its
				// description with the certificate subject formatted by ToLine.
				foreach (X509ChainStatus chainStatus in chain.ChainStatus)
				{
					if (chainStatus.Status != X509ChainStatusFlags.NoError)
					{
						Dictionary<string, object> details = new Dictionary<string, object>();
						details.Add(Resources.ISSUED_TO, certificate.Subject);
						string s = details.ToLine();

						errors.Add($"{chainStatus.StatusInformation}  {s}");
					}
				}

				// Every path here throws. With zero collected errors (the flag is set but each
				// status is NoError), it still fails with a generic message. One error is shown
				// inline, and two or more are joined with CRLF.
				switch (errors.Count)
				{
					case 0:
						throw new Exception(Resources.CERTIFICATE_MONITOR_CONTAINS_CHAIN_ERRORS);
					case 1:
						throw new Exception($"{Resources.CERTIFICATE_MONITOR_CHAIN_ERROR}: {errors[0]}");
					default:
						throw new Exception($"{Resources.CERTIFICATE_MONITOR_CHAIN_ERRORS}:\r\n{string.Join("\r\n", errors)}");
				}
			}

			// Log is optional, so with a null sink these calls do nothing.
			Log?.Invoke(Level.DEBUG, $"{Resources.SUBJECT}: {certificate.Subject}");
			Log?.Invoke(Level.DEBUG, $"{Resources.EFFECTIVE_DATE}: {certificate.GetEffectiveDateString()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.EXPIRATION_DATE}: {certificate.GetExpirationDateString()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.CERTIFICATE_HASH}: {certificate.GetCertHashString()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.FORMAT}: {certificate.GetFormat()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.ISSUER}: {certificate.Issuer}");
			Log?.Invoke(Level.DEBUG, $"{Resources.KEY_ALGORITHM}: {certificate.GetKeyAlgorithm()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.KEY_ALGORITHM_PARAMETERS}: {certificate.GetKeyAlgorithmParametersString()}");
			Log?.Invoke(Level.DEBUG, $"{Resources.SERIAL_NUMBER}: {certificate.GetSerialNumberString()}");

			// Reached only when no check above threw.
			return true;
		}
	}
}
