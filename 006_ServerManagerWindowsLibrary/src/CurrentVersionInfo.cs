namespace ServerManagerWindowsLibrary
{
	using System;

	/// <summary>
	/// 当前版本信息
	/// </summary>
	public class CurrentVersionInfo
	{
		/// <summary>
		/// 版本数字
		/// </summary>
		public String Number;
		/// <summary>
		/// 安装包大小
		/// </summary>
		public Int32 Size;
		/// <summary>
		/// 32位系统的安装包名称
		/// </summary>
		public String X86FileName;
		/// <summary>
		/// 64位系统的安装包名称
		/// </summary>
		public String X64FileName;

		/// <summary>
		/// 根据操作系统类型返回相应的安装包名称
		/// </summary>
		public String FileName
		{
			get
			{
				// With no 64-bit name the 32-bit package is always returned; otherwise IntPtr.Size
				// of 4 means a 32-bit process, which also gets the 32-bit package.
				if (String.IsNullOrEmpty(this.X64FileName)) return this.X86FileName;
				else if (IntPtr.Size == 4) return this.X86FileName;
				else return this.X64FileName;
			}
		}
	}
}
