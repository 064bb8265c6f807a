/*
 * Produces a PNG of a chart in one of two ways: by handing the model to cbsmimg.exe through a
 * temporary dat file, or by reading such a file and rendering it in-process with ImageGenerator.
 * The first constructor pairs with Execute(ChartModel) and the second with Execute(int, int). Both
 * overloads swallow every exception and return the output path even when no image was made.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using XPlatformShared;
using XPlatformShared.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LiveCharts;
using System.IO;

namespace ServerManagerWindowsLibrary
{
    public class ChartModelImageGenerator
    {
        readonly string inputFileName;
        readonly string outputFileName;
        public ChartModelImageGenerator(uint hostId, uint templateId, int rowIndex, DirectoryInfo di)
        {
            // For example, host 5, template 2 and row 0 give 5_2_0_graph.png inside di.
            this.outputFileName = $"{di.FullName}\\{hostId}_{templateId}_{rowIndex}_graph.png";
        }

        public ChartModelImageGenerator(string inputFileName, string outputFileName)
        {
            this.inputFileName = inputFileName;
            this.outputFileName = outputFileName;
        }

        public string Execute(ChartModel model)
        {
            try
            {
                ChartModelDat dat = new ChartModelDat(model);
                
                try
                {
                    string exe = CBPath.InstallDirectory + "\\cbsmimg.exe";
                    string arguments = $"-f \"{this.outputFileName}\" -w 800 -h 256 -graph \"{dat.FileName}\"";
                    
                    // Waits at most ten seconds; the finally block deletes the temporary file
                    // whether or not the process has exited.
                    Process.Start(exe, arguments).WaitForExit(10000);
                }                
                finally
                {
                    XFile.Delete(dat.FileName);
                }
            }
            catch (Exception _)
            {
            }

            return outputFileName;
        }

        public string Execute(int width, int height)
        {
            try
            {
                var dat = new ChartModelDat(this.inputFileName);

                var cg = new ImageGenerator();
                cg.Execute(dat.Model, width, height, this.outputFileName);
            }
            catch (Exception _)
            {
            }

            return outputFileName;
        }
    }
}
