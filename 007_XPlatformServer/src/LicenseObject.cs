using ITALicensingClient;
using ITALicensingShared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using XPlatformWindowsShared.IO;
using XPlatformWindowsShared.Net;

/// <summary>
/// Object definition for the 'License Object'.
/// This object implements the EvriVio Software licensing client API via the included
/// ITA Licensing managed DLL.
/// </summary>
public class LicenseObject : ObjectImplementationBase, ILicenseObject
{
    /// <summary>
    /// This is the main ID the client will invoke the object by.
    /// </summary>
    public const string OBJECT_ID = "6C8320BB9179463CBACD51764101CF61";
    
    /// <summary>
    /// Used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_NAME = "Licensing Object";
    
    /// <summary>
    /// Describes the purpose of this object.  Mostly used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_DESC = "Implements EvriVio Software licensing.";

    /// <summary>
    /// This is the GUID used for evaluation.
    /// </summary>
    private const string EVAL_KEY = "{DE02B796-88AD-4225-AF99-C9B5C3546CAD}";
    
    /// <summary>
    /// Places where the evaluation key lives under the windows registry.
    /// </summary>
    private const string EVAL_KEY_PATH = @"clsid\{DE02B796-88AD-4225-AF99-C9B5C3546CAD}";
    
    /// <summary>
    /// Our subkey name.
    /// </summary>
    private const string KEY_VALUE = "id";

    /// <summary>
    /// The key the demo license is stored under.
    /// </summary>
    private const string DEMO_KEY = "Demo";

    /// <summary>
    /// Some static instance of this class.
    /// </summary>
    public static LicenseObject Instance;

    /// <summary>
    /// All of our license content is Key'ed using the user provided and server maintained 'Serial Number' property
    /// of the 'ITALicense' type.  The intermediary License type only carries around one of these items which contains
    /// the ITALicense type.
    /// </summary>
    private Dictionary<string, License> licenses;

    /// <summary>
    /// The products this server is licensed to serve.
    /// </summary>
    private List<Product> validProducts;
    /// <summary>
    /// Serializes license loading, imports and verification callbacks so they do not interleave; it
    /// is not reentrant, so code holding it must not call another method that waits on it.
    /// </summary>
    private SemaphoreSlim semaphoreSlim;

    /// <summary>
    /// The object constructor.  This server serves the Server Manager product.
    /// </summary>
    public LicenseObject() : base(OBJECT_ID, OBJECT_NAME, OBJECT_DESC)
    {
        Instance = this;
        licenses = new Dictionary<string, License>();
        validProducts = new List<Product> { Product.ConsoleManager };
        lastErrors = new List<ITALicensingException>();
        semaphoreSlim = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Method is invoked when the server starts.
    /// </summary>
    /// <param name="logger"></param>
    public override void Initialize(Logger logger)
    {
        base.Initialize(logger);
        
        // Licenses are loaded after base initialization so logging is available while files are
        // verified.
        Initialize();   // load and verify xml license files
    }

    /// <summary>
    /// This property exposes all of the bad license or service errors the server may have encountered.
    /// This is essentially a status report of current internal known issues which the user may be interested in.
    /// </summary>
    public IEnumerable<ITALicensingException> LastErrors
    {
        get
        {
            lock (lastErrors)
            {
                // Errors for products this server does not serve are filtered out; the query is
                // deferred, so it runs after the lock is released.
                return lastErrors.Where(i => validProducts.Contains(i.License.Product));
            }
        }
    }
    List<ITALicensingException> lastErrors;

    /// <summary>
    /// Clears the collected license errors.
    /// </summary>
    private void ClearLastErrors()
    {
        lock (lastErrors)
        {
            lastErrors.Clear();
        }
    }

    /// <summary>
    /// Records a license error.
    /// </summary>
    /// <param name="lex"></param>
    private void AddLastError(ITALicensingException lex)
    {
        lock (lastErrors)
        {
            lastErrors.Add(lex);
        }
    }

    /// <summary>
    /// Initialization method.  This method is called during server startup.
    /// License files are loaded from the 'Licenses' folder below the common application data path.
    /// </summary>
    public void Initialize()
    {
        // Held across the whole load so a verification callback, which waits on the same
        // semaphore, cannot apply a license halfway through startup.
        semaphoreSlim.Wait();
        try
        {
            Log(Level.Notification, $"Retrieving computer information...");
            ClearLastErrors();

            // retrieve our computer-specific network information
            string host = string.Empty;
            string ip = string.Empty;
            string mac = string.Empty;
            List<string> alternateMacs = new List<string>();
            
            // Host, IP and MACs are read from the machine rather than taken from a caller, and are
            // passed to verification to bind each license to this computer.
            NetworkUtilEx.GetComputerInformation(ref host, ref ip, ref mac, alternateMacs);

            // load and verify product licenses from the appropriate directory
            License[] copiedLicenses = null;

            DirectoryInfo di = new DirectoryInfo($"{XPath.CommonApplicationDataPath}\\Licenses");
            // When the folder is missing, every loaded license is removed, so the server falls
            // back to the demo license below.
            if (di.Exists == true)
            {
                // if the licenses directory exists...
                foreach (FileInfo fi in di.GetFiles("*.xml"))
                {
                    try
                    {
                        Log(Level.Notification, $"Discovered license file {fi.FullName}.");
                        // A failing file is logged and skipped so one bad license does not stop
                        // the rest from loading.
                        ApplyLicense(fi, host, ip, alternateMacs);
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, $"{ex.Message}  File: {fi.FullName}");
                    }
                }
            }
            else
            {
                lock (licenses)
                {
                    // A snapshot is taken because Remove locks and changes the dictionary, which
                    // cannot happen while it is being enumerated.
                    copiedLicenses = licenses.Values.ToArray();
                }

                foreach (var license in copiedLicenses)
                {
                    // The file argument is null, so subscribers receive an empty path for these
                    // removals.
                    Remove(null, license.Value, null);
                }
            }
            
            // ensure at least one license is available - demo otherwise
            lock (licenses)
            {
                copiedLicenses = licenses.Values.ToArray();
            }

            // A demo license is applied only when no other license was loaded.
            if (copiedLicenses.Length == 0)
            {
                DateTime installDate = DateTime.Now;

                // The 64-bit registry view is used so the evaluation key is found in the same
                // place whatever the process bitness.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                {
                    using (RegistryKey sub = key.OpenSubKey(EVAL_KEY_PATH))
                    {
                        // evaluation period not started
                        if (sub == null)
                        {
                            // A missing key starts the evaluation now, so installDate keeps the
                            // current time.
                            StartEvaluation(installDate);
                        }
                        else if(long.TryParse((string)sub.GetValue(KEY_VALUE), out long result))
                        {
                            // the registry value contains the date the application was first lunched
                            installDate = new DateTime(result);
                        }
                        else
                        {
                            // the registry key is invalid.  start a new evaluation.
                            StartEvaluation(installDate);
                        }
                    }
                }

                // This throws once the evaluation period is over, which fails startup.
                ApplyDemoLicense(installDate, mac);
            }
        }
        finally
        {
            semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Imports the license files of the given directory into the 'Licenses' folder below
    /// <see cref="XPath.CommonApplicationDataPath"/> and applies them.
    /// </summary>
    public void ImportLicenses(string directory, Action<Level, string> Log)
    {
        // Uses the same semaphore as startup and verification callbacks, so an import cannot
        // interleave with them.
        semaphoreSlim.Wait();
        try
        {
            Log(Level.Notification, $"Retrieving computer information...");
            ClearLastErrors();

            // retrieve our computer-specific network information
            string host = string.Empty;
            string ip = string.Empty;
            string mac = string.Empty;
            List<string> alternateMacs = new List<string>();
            
            NetworkUtilEx.GetComputerInformation(ref host, ref ip, ref mac, alternateMacs);

            // load and verify product licenses from the appropriate directory
            DirectoryInfo di = new DirectoryInfo(directory);
            if (di.Exists == true)
            {
                // if the licenses directory exists...
                foreach (FileInfo fi in di.GetFiles("*.xml"))
                {
                    try
                    {
                        Log(Level.Notification, $"Discovered legacy license file {fi.FullName}.");

                        // Create the destination if it does not exist.
                        var path = $"{XPath.CommonApplicationDataPath}\\Licenses";
                        if(!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        // Copy the legacy license files to the new location.
                        var legacyPath = $"{path}\\{fi.Name}";
                        
                        // Check if the file already exists.
                        if (File.Exists(legacyPath))
                        {
                            Log(Level.Notification, $"Unable to import legacy license file.  License file already exits.  File: {legacyPath}.");
                            // An existing destination file is never overwritten; the license is
                            // skipped and is not applied again.
                            continue;
                        }

                        // Import the legacy license since it does not already exist.
                        File.Copy(fi.FullName, legacyPath);

                        // Apply the legacy license to the current working state.
                        ApplyLicense(fi, host, ip, alternateMacs);
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, $"{ex.Message}  File: {fi.FullName}");
                    }
                }
            }
        }
        finally
        {
            semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// This routine entirely encapsulates our business logic for how we handle multiple
    /// licenses loaded from the server's license directory.
    /// </summary>
    /// <param name="fi"></param>
    /// <param name="host"></param>
    /// <param name="ip"></param>
    /// <param name="alternateMacs"></param>
    private void ApplyLicense(FileInfo fi, string host, string ip, List<string> alternateMacs)
    {
        ITALicense license = null;

        try
        {
            // Verification may also finish later through OnLicenseVerified, which adds or removes
            // the license itself.
            license = Licensing.Verify(fi, host, ip, alternateMacs, OnLicenseVerified);
        }
        catch (ITALicensingException ex)
        {
            if (ex.ErrorCode != Err.None)
            {
                // Only real licensing errors go into the status report; the exception is still
                // rethrown so the caller logs the file.
                AddLastError(ex);
            }

            throw ex;
        }

        if (license == null)
        {
            Log(Level.Critical, $"Invalid or legacy license file discovered.  File: {fi.FullName}");
            // A null result means the file was not accepted as a current license; it is logged and
            // not added.
            return;
        }

        if (license.IsInGracePeriod == true)
        {
            Log(Level.Notification, $"Grace Period.  Key: '{license.SerialNumber}'");
        }

        // A serial number already loaded is treated as a duplicate file and ignored, unlike
        // AddOrUpdate, which would replace it.
        if (licenses.ContainsKey(license.SerialNumber))
        {
            Log(Level.Error, $"Duplicate license file discovered.  File: {fi.FullName}");
            return;
        }

        AddOrUpdate(fi, license);   // add the license to our collection
    }

    /// <summary>
    /// Clients may provide an event delegate to this object.  This event will fire anytime the server
    /// applies or removes a license.
    /// </summary>
    [ObjectInterface]
    public event LicenseUpdatedEventDelegate LicenseUpdatedEvent;

    /// <summary>
    /// This method fires the 'LicenseUpdatedEvent' delegate.
    /// </summary>
    /// <param name="fi"></param>
    /// <param name="license"></param>
    /// <param name="error"></param>
    private void LicenseUpdated(FileInfo fi, License license, string error)
    {
        string path = fi?.FullName;

        if (path == null)
        {
            path = string.Empty;
        }

        LicenseUpdatedEvent?.Invoke(path, license, error ?? string.Empty);
        // Local delegate handlers and remote subscribers get the same arguments, with null path
        // and error replaced by empty strings.
        FireEventSubscriptions(nameof(LicenseUpdatedEvent), new object[] { path, license, error ?? string.Empty }, null, false);
    }

    /// <summary>
    /// Callback invoked by the licensing library once a license file has been verified.
    /// </summary>
    private async Task OnLicenseVerified(Tuple<FileInfo, ITALicense, Exception> results)
    {
        FileInfo fi = results.Item1;
        ITALicense itaLicense = results.Item2;
        Exception ex = results.Item3;

        // Waits on the shared semaphore so a callback cannot change licenses while Initialize or
        // an import holds it.
        await semaphoreSlim.WaitAsync(cts.Token);
        try
        {
            // remember licensing errors for the status report
            if (ex is ITALicensingException lex && lex.ErrorCode != Err.None)
            {
                AddLastError(lex);
            }

            // A SOAP fault means the licensing service itself failed, so the license is kept and
            // only the error is logged.
            if (ex is SoapException soapException)
            {
                // internal server error.
                string error = soapException.Detail != null && !string.IsNullOrEmpty(soapException.Detail.InnerText) ? 
                    soapException.Detail.InnerText : soapException.Message;
                
                Log(Level.Error, $"{error}  File: {fi.FullName}");
                return;
            }
            else if (ex != null)
            {
                Log(Level.Error, $"{ex.Message}  File: {fi.FullName}");
                // Any other error removes the license under this serial number and tells
                // subscribers it was unregistered.
                Remove(fi, itaLicense, ex);  // remove any licensing based on this serial number
                return;
            }

            AddOrUpdate(fi, itaLicense);    // our license update logic centralized
        }
        finally
        {
            semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// if our server can have more than one type of license we definidely need them all
    /// to be of the same type.
    /// </summary>
    /// <param name="validProduct"></param>
    public void SetValidProduct(Product validProduct)
    {
        validProducts.Add(validProduct);
    }

    /// <summary>
    /// ILicense interface method available to clients.  This method simply returns the list
    /// of all accumulated valid XPlatform.License objects created by the server.
    /// </summary>
    /// <param name="sender"></param>
    /// <returns></returns>
    [ObjectInterface]
    public License[] Read(object sender)
    {
        Sender xmsg = sender as Sender;

        lock (licenses)
        {
            foreach (KeyValuePair<string, License> kvp in licenses)
            {
                if (xmsg != null)
                {
                    Log(sender, Level.Informational, $"IP: {xmsg.Session.Address}  License:\r\n\r\n{kvp.Value.ToDetailString(0)}\r\n");
                }
                else
                {
                    Log(Level.Informational, $"License:\r\n\r\n{kvp.Value.ToDetailString(0)}\r\n");
                }
            }

            // Every license is logged, but only those for valid products are returned to the
            // client.
            return licenses.Values.Where(i => validProducts.Contains(i.Product)).ToArray();
        }
    }

    /// <summary>
    /// Registers a license key for this computer with the licensing server.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="email"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    [ObjectInterface]
    public License Register(object sender, string email, string key)
    {
        try
        {
            Log(sender, Level.Notification, "Registering license...");

            // retrieve our computer's mac address instead of letting the user/api forge the mac address to their liking
            Log(sender, Level.Notification, "Using WMI to retrieve MAC address...");

            // retrieve our computer-specific network information
            string hostName = string.Empty;
            string ip = string.Empty;
            string mac = string.Empty;
            List<string> alternateMacs = new List<string>();
            
            NetworkUtilEx.GetComputerInformation(ref hostName, ref ip, ref mac, alternateMacs);

            Log(sender, Level.Notification, $"MAC address '{mac}' retrieved.");
            
            // check directory permissions.  this should be ok given Setup.msi
            if (!Directory.Exists(LicensePath))
            {
                Directory.CreateDirectory(LicensePath);
            }

            Log(sender, Level.Notification, "Calling service...");

            // communicate with the licensing server to register with the above credentials
            ITALicense license = Licensing.Register(email, key, mac, hostName, ip, LicensePath);

            // The registration has already reached the licensing service when this check runs; a
            // wrong product is rejected before being applied here.
            if (validProducts.Contains(license.Product) == false)
            {
                throw new Exception(
                    "The license key you are registering with is not for this product.  Please verify you have "
                    + "entered a key for one of the following products: r\n" + License.ProductNameFromProduct(validProducts) + "'.");
            }

            if (license.IsInGracePeriod == true)
            {
                Log(Level.Notification, $"Grace Period.  License Key: '{license.SerialNumber}'");
            }

            Log(sender, Level.Notification, $"Registered.  Email: {email}  License Key: {key}  MAC: {mac}  Expiration Date: {license.ExpDate}");
            // The file written by the licensing library is applied at once so clients see the new
            // license without a restart.
            return AddOrUpdate(new FileInfo(license.FileName), license);    // the file is updated so you may consume the new changes
        }
        catch (SoapException ex)
        {
            string soapErrorMessage = ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText) ? 
                ex.Detail.InnerText : ex.Message;
            
            Log(sender, Level.Error, $"Unable to register license.  Email: {email}  Key: {key}  Error: {soapErrorMessage}");
            throw ex;
        }
        catch (Exception ex)
        {
            Log(sender, Level.Error, $"Unable to register license.  Email: {email}  Key: {key}  Error: {ex.Message}");
            throw ex;
        }
    }

    /// <summary>
    /// Registers a license key for this computer with the licensing server using the given node count.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="email"></param>
    /// <param name="key"></param>
    /// <param name="nodeCount"></param>
    /// <returns></returns>
    [ObjectInterface]
    public License RegisterEx(object sender, string email, string key, int nodeCount)
    {
        try
        {
            Log(sender, Level.Notification, "Registering license...");

            // retrieve our computer's mac address instead of letting the user/api forge the mac address to their liking
            Log(sender, Level.Notification, "Using WMI to retrieve MAC address...");

            // retrieve our computer-specific network information
            string hostName = string.Empty;
            string ip = string.Empty;
            string mac = string.Empty;
            List<string> alternateMacs = new List<string>();
            
            NetworkUtilEx.GetComputerInformation(ref hostName, ref ip, ref mac, alternateMacs);

            Log(sender, Level.Notification, $"MAC address '{mac}' retrieved.");
            
            // check directory permissions.  this should be ok given Setup.msi
            if (!Directory.Exists(LicensePath))
            {
                Directory.CreateDirectory(LicensePath);
            }

            Log(sender, Level.Notification, "Calling service...");

            // Same flow as Register, but the node count asked for is sent to the licensing
            // service.
            ITALicense license = Licensing.RegisterEx(email, key, mac, hostName, ip, nodeCount, LicensePath);

            if (validProducts.Contains(license.Product) == false)
            {
                throw new Exception(
                    "The license key you are registering with is not for this product.  Please verify you have "
                    + "entered a key for one of the following products: r\n" + License.ProductNameFromProduct(validProducts) + "'.");
            }

            if (license.IsInGracePeriod)
            {
                Log(Level.Notification, $"Grace Period.  License Key: '{license.SerialNumber}'");
            }

            Log(sender, Level.Notification, $"Registered.  Email: {email}  License Key: {key}  MAC: {mac}  Expiration Date: {license.ExpDate}");
            return AddOrUpdate(new FileInfo(license.FileName), license);    // the file is updated so you may consume the new changes
        }
        catch (SoapException ex)
        {
            string soapErrorMessage = ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText) ? 
                ex.Detail.InnerText : ex.Message;
            
            Log(sender, Level.Error, $"Unable to register license.  Email: {email}  Key: {key}  Error: {soapErrorMessage}");
            throw ex;
        }
        catch (Exception ex)
        {
            Log(sender, Level.Error, $"Unable to register license.  Email: {email}  Key: {key}  Error: {ex.Message}");
            throw ex;
        }
    }

    /// <summary>
    /// This method is no longer used by the API.  It is still around for competiability.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="key"></param>
    /// <param name="mac"></param>
    /// <param name="newMaxNodesCount"></param>
    /// <returns></returns>
    [ObjectInterface]
    public License SetNodeCount(object sender, string key, string mac, int newMaxNodesCount)
    {
        try
        {
            Log(sender, Level.Notification, $"Setting maximum node count...  Key: {key}  MAC: {mac}  New Count: {newMaxNodesCount}");
            // GetLicense throws FileNotFoundException when no license has this key.
            ITALicense itaLicense = Licensing.SetNodeCount(GetLicense(key).Value, mac, newMaxNodesCount);

            if (itaLicense.IsInGracePeriod)
            {
                Log(Level.Notification, $"Grace Period.  License Key: '{itaLicense.SerialNumber}'");
            }

            Log(sender, Level.Notification, $"Updated maximum node count.  Key: {key}  MAC: {mac}  New Count: {newMaxNodesCount}");
            return AddOrUpdate(new FileInfo(itaLicense.FileName), itaLicense);  // the file is updated so you may consume the new changes
        }
        catch (SoapException ex)
        {
            string error = ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText) ? 
                ex.Detail.InnerText : ex.Message;

            Log(sender, Level.Error, $"Unable to set the node count.  Key: {key}  Mac: {mac}  Error: {error}");
            throw ex;
        }
        catch (Exception ex)
        {
            Log(sender, Level.Error, $"Unable to set the node count.  Key: {key}  Mac: {mac}  Error: {ex.Message}");
            throw ex;
        }
    }

    /// <summary>
    /// Unregsiers a valid ITAClient.License with the Licensing Server.  We need the order of the
    /// parameters to be the same between the API and platform objects.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="key"></param>
    /// <param name="mac"></param>
    /// <returns></returns>
    [ObjectInterface]
    public License Unregister(object sender, string key, string mac)
    {
        try
        {
            Log(Level.Notification, $"Unregistering license {key} from {mac}...");
            
            License license = GetLicense(key);
            ITALicense itaLicense = Licensing.UnRegister(license.Value, mac);
            Log(sender, Level.Debug, $"Returned license.  Key: {key}  Mac: {mac}");

            // if ITALicensing returns NULL there were no registrations left to expire. No need to write to file.
            if (itaLicense == null)
            {
                // Nothing is left to expire, so the license is dropped and an empty License goes
                // back to the caller.
                Remove(null, license.Value, null);
                return new License();   // return a license in this invalid state
            }

            // No file is passed, so subscribers receive an empty path for this update.
            return AddOrUpdate(null, itaLicense);
        }
        catch (SoapException ex)
        {
            string error = ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText) ? 
                ex.Detail.InnerText : ex.Message;

            Log(sender, Level.Error, $"Unable unregister.  Key: {key}  Mac: {mac}  Error: {error}");
            throw ex;
        }
        catch (Exception ex)
        {
            Log(sender, Level.Error, $"Unable unregister.  Key: {key}  Mac: {mac}  Error: {ex.Message}");
            throw ex;
        }
    }

    /// <summary>
    /// General method to determine if the server is licensed to use the specified product.
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
    public bool IsLicensed(Product product)
    {
        lock (licenses)
        {
            // Licenses of any product count here, including those outside validProducts.
            foreach (License license in licenses.Values)
            {
                if (license.Value.Product == product)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Platform API instance property.
    /// </summary>
    string LicensePath
    {
        get
        {
            return $"{XPath.CommonApplicationDataPath}\\Licenses";
        }
    }

    /// <summary>
    /// Contains logic for adding a newly created license.
    /// </summary>
    /// <param name="fi"></param>
    /// <param name="itaLicense"></param>
    /// <returns></returns>
    private License AddOrUpdate(FileInfo fi, ITALicense itaLicense)
    {
        License license = new License(itaLicense);
        string path = fi?.FullName;

        if (!string.IsNullOrEmpty(path))
        {
            Log(Level.Notification, $"Applying license.  File: {path}  MAC:  {license.Registration.DisplayMac}  Node Count: {license.Registration.MaxNodes}");
        }

        lock (licenses)
        {
            // Keyed by serial number, so a newer copy of the same license replaces the old one
            // rather than being added beside it.
            if (licenses.ContainsKey(license.Value.SerialNumber) == false)
            {
                Log(Level.Notification, $"Applying...  Product: {license.ProductName}  Key: {license.Key}  Instance Max Node Count: {license.MaxInstanceNodeCount}  Maximum Node Count: {license.MaxNodeCount}  Expiration Date: {license.DateExpires}");
                licenses.Add(license.Value.SerialNumber, license);
            }
            else
            {
                License oldLicense = licenses[license.Value.SerialNumber];

                if (oldLicense.DateExpires < license.DateExpires)
                {
                    Log(Level.Debug, $"Updating license with the latest expiration date.  Removing the previously applied older license...  Previous Key: {oldLicense.Key}  New Key: {license.Key} New Expiration Date: {license.DateExpires.ToShortDateString()}");
                }
                else if (oldLicense.MaxNodeCount != license.MaxNodeCount)
                {
                    Log(Level.Debug, $"Updating license with the latest maximum node count.  Removing the previously applied older license...  Previous Key: {oldLicense.Key}  New Key: {license.Key}  New Node Count: {license.MaxNodeCount}");
                }

                // Replacement always happens; the conditions above only choose which debug message
                // is logged.
                licenses[license.Value.SerialNumber] = license; // remove the older license
            }

            // a real license replaces the demo license
            if (licenses.ContainsKey(DEMO_KEY))
            {
                // Applying any real license removes the demo entry, so the two are never loaded
                // together.
                licenses.Remove(DEMO_KEY);
            }
        }

        LicenseUpdated(fi, license, null);

        return license;
    }

    /// <summary>
    /// Removes a license from our licensing collection.
    /// </summary>
    /// <param name="fi"></param>
    /// <param name="itaLicense"></param>
    /// <param name="ex"></param>
    private void Remove(FileInfo fi, ITALicense itaLicense, Exception ex)
    {
        lock (licenses)
        {
            // A serial number that is not loaded is ignored, but the removal event still fires.
            if (licenses.ContainsKey(itaLicense.SerialNumber))
            {
                licenses.Remove(itaLicense.SerialNumber);
            }
        }

        LicenseUpdated(fi, new License(itaLicense), "Unregistered");
    }

    /// <summary>
    /// Returns the license stored under the given key.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    private License GetLicense(string key)
    {
        lock (licenses)
        {
            if (licenses.ContainsKey(key) == false)
            {
                throw new FileNotFoundException();
            }

            return licenses[key];
        }
    }

    /// <summary>
    /// This is the GUID our server will create a top level registry key for under 'HKCR'.  The application always has to
    /// find this subkey's content under 'HKCR\CLSID\'.
    /// </summary>
    /// <param name="installDate"></param>
    private void StartEvaluation(DateTime installDate)
    {
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
        {
            using (RegistryKey sub = key.CreateSubKey(EVAL_KEY_PATH))
            {
                if (sub == null)
                {
                    throw new Exception("Unable to create registry key.");
                }

                // The value is stored as ticks, which Initialize parses back with long.TryParse; a
                // value that does not parse starts a new evaluation.
                sub.SetValue(KEY_VALUE, installDate.Ticks); // store the current install date so we can later check app eval period
            }
        }
    }

    /// <summary>
    /// This method creates and applies the demo license.  If the server can't find a license on the
    /// machine a demo license is used.  This routine is invoked during server startup.
    /// </summary>
    /// <param name="installDate"></param>
    /// <param name="mac"></param>
    private void ApplyDemoLicense(DateTime installDate, string mac)
    {
        License license = new License(installDate, mac);

        // Zero days remaining already counts as expired.
        if (license.DaysRemaining <= 0)
        {
            throw new Exception("Demo license expired.  Shutting down...");
        }

        Log(Level.Notification, $"Applying demo license.  Product: {license.ProductName}  Available Hosts: {license.MaxInstanceNodeCount}  Expiration Date: {license.DateExpires}");

        lock (licenses)
        {
            // Add throws if a demo entry is already present under DEMO_KEY.
            licenses.Add(DEMO_KEY, license);
        }

        LicenseUpdated(null, license, null);
    }

    /// <summary>
    /// Importantly, we must check for demo's being expired so our server may be shutdown.
    /// </summary>
    public bool IsDemoExpired
    {
        get
        {
            lock (licenses)
            {
                foreach (var kvp in licenses)
                {
                    if (kvp.Value.IsDemo)
                    {
                        // Compared with local time, since DateTime.Now is also used for the stored
                        // install date.
                        if (kvp.Value.DateExpires.Ticks < DateTime.Now.Ticks)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
