using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// A check monitor over the files that the masks of its items match. Each check resolves every
    /// mask to its files on the host and runs Execute on each file, which fills the file's item
    /// result; the result holds one item per file (or per mask that failed or matched nothing) and
    /// its state is the worst of theirs.
    /// </summary>
    public abstract class BaseFileFunctionMonitor<IM, RM, IRM> : BaseFunctionMonitor
        where IM : NameItemModel
        where RM : BaseListCollectionResultModel
        where IRM : BaseFileResultModel
    {
        /// <summary>The masks, set by the subclass in Initialize.</summary>
        protected FilesModel<IM> typeModel;
        /// <summary>The host's file system, open while a check runs.</summary>
        protected FileSystemService fsService;

        protected BaseFileFunctionMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected abstract SResultModel CreateResultModel(IRM irm);
        protected abstract IRM CreateItemResultModel(IM itemModel, Exception ex = null);
        protected abstract IRM CreateItemResultModel(string mask, string fileName);
        protected abstract IRM CreateItemResultModel(string mask, ResultState state, string message);
        protected abstract RM CreateResultModel();
        protected abstract RM CreateResultModel(RM model);
        /// <summary>Checks one file of a mask, filling its item result.</summary>
        protected abstract Task Execute(TextLogItemModelImpls<IM> impls, string fileName, IRM rm);

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var rm = CreateResultModel();
            if (typeModel == null)
            {
                // The template holds another type model than the monitor reads.
                throw new NotSupportedException(Template.TypeModel?.GetType().Name);
            }

            using (fsService = new FileSystemService(Host, cts))
            {
                foreach (var itemModel in typeModel.ItemModels)
                {
                    ThrowIfCancellationRequested();
                    var impls = new TextLogItemModelImpls<IM>(itemModel);
                    try
                    {
                        foreach (var fileName in fsService.GetMatchingFiles(itemModel.Name, typeModel.UsePreviousDay))
                        {
                            impls.AddFile(fileName);
                        }
                    }
                    catch (Exception ex) when (IsNotFound(ex))
                    {
                    }
                    catch (Exception ex)
                    {
                        rm.Add(CreateItemResultModel(itemModel, ex));
                        continue;
                    }

                    if (impls.FileNames.Count == 0)
                    {
                        // A mask that matches nothing is an error, or only noted when not-found
                        // errors are ignored.
                        var state = typeModel.IgnoreFileSystemNotFoundErrors ? ResultState.Ignore : ResultState.Error;
                        rm.Add(CreateItemResultModel(itemModel.Name, state, Resources.ERROR_FILE_OR_PATH_NOT_FOUND.AppendKvp(Resources.MASK, itemModel.Name)));
                        continue;
                    }

                    foreach (var fileName in impls.FileNames.ToArray())
                    {
                        ThrowIfCancellationRequested();
                        var irm = CreateItemResultModel(itemModel.Name, fileName);
                        try
                        {
                            await Execute(impls, fileName, irm);
                            if (irm.State == ResultState.Unknown)
                                irm.State = ResultState.OK;
                        }
                        catch (Exception ex) when (IsNotFound(ex) && typeModel.IgnoreFileSystemNotFoundErrors)
                        {
                            irm.State = ResultState.Ignore;
                            irm.Message = ex.Message;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            irm.Exception = ex;
                            irm.State = ResultState.Error;
                        }
                        irm.EndTime = DateTime.Now;
                        rm.Add(irm);
                    }
                }
            }
            fsService = null;

            rm.SetState();
            rm.EndTime = DateTime.Now;
            return new SResultModel(rm);
        }

        private static bool IsNotFound(Exception ex)
        {
            return ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is SftpPathNotFoundException;
        }

        protected void Log(Level level, string message, string fileName)
        {
            Log(level, fileName + " - " + message);
        }

        protected void Log(Level level, string message, IM itemModel)
        {
            Log(level, string.Format("{0} - {1}", itemModel, message));
        }
    }
}
