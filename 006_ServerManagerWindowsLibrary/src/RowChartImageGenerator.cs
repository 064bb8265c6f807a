/*
 * Builds a PNG path from host and template ids, plus an optional row index, inside a directory,
 * then draws a gauge image to that path, either with an external program or with an in-process
 * chart control. Both drawing methods swallow errors and return the path either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
	public class RowChartImageGenerator
	{
		private readonly string fileName;

		public RowChartImageGenerator(HostModel host, TemplateModel template, DirectoryInfo di)
			: this(host.Id, template.Id, di)
		{
		}

		public RowChartImageGenerator(uint hostId, uint templateId, DirectoryInfo di)
		{
			// Host 5 and template 7 give "<dir>\5_7.png".
			this.fileName = $@"{di.FullName}\{hostId}_{templateId}.png";
		}

		public RowChartImageGenerator(HostModel host, TemplateModel template, int rowIndex, DirectoryInfo di)
			: this(host.Id, template.Id, rowIndex, di)
		{
		}

		public RowChartImageGenerator(uint hostId, uint templateId, int rowIndex, DirectoryInfo di)
		{
			this.fileName = $@"{di.FullName}\{hostId}_{templateId}_{rowIndex}.png";
		}

		public RowChartImageGenerator(string fileName)
		{
			this.fileName = fileName;
		}

		public string GetPercentGauge(long percent, long? max = 100)
		{
			try
			{
				var e = $"{CBPath.InstallDirectory}\\cbsmimg.exe";
				// Escaping quotes keeps the path a single quoted argument.
				var safeFileName = fileName?.Replace("\"", "\\\"");
				var arg = $"-f \"{safeFileName}\" -w 200 -h 20 -v {percent} -m {max}";

				var p = new Process();
				p.StartInfo.FileName = e;
				p.StartInfo.Arguments = arg;
				p.Start();
				// Waits at most ten seconds, then returns whether or not the image exists.
				p.WaitForExit(10000);
			}
			catch (Exception)
			{
			}
			return fileName;
		}

		public string Generate(int width, int height, long percent, long? max = 100)
		{
			try
			{
				// A null max throws here, is caught, and leaves no image.
				RowThresholdChartControl.DrawToPng(new BaseColumnChartItemViewModel(percent, max.Value), fileName, width, height);
			}
			catch (Exception)
			{
			}
			return fileName;
		}
	}
}
