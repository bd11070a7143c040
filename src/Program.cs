/*
 * Command-line helper that pulls the preview image embedded in a drawing file and saves it as a
 * BMP. Main checks its three arguments and an access rule, then calls GetDwgImage, which reads
 * offsets from the file, rebuilds a BMP file header when needed and writes the image. If reading
 * the source raises IOException, Main retries on a temporary copy placed beside the output. Every
 * exception is caught in Main, so failures end the process silently.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Security.Principal;
 
namespace DwgThumbnailHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Any other argument count does nothing.
                if (args.Length == 3)
                {
                    //输入参数
                    string dwgPath = args[0];
                    string bmpPath = args[1];
                    string userName = args[2];
 
                    //判断调用方传入的账号参数
                    if (!userName.Equals("Autodesk"))
                    {
                        // Returns unless the third argument equals a fixed account string exactly,
                        // with case counted.
                        return;
                    }
 
                    if (File.Exists(dwgPath))
                    {
                        #region 检测特定目录是否存在允许访问的规则
                        string AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        bool writeAllowed = false;
                        // Inherited and explicit rules are both included, resolved to account
                        // names.
                        AuthorizationRuleCollection rules = Directory.GetAccessControl(AppDataPath).GetAccessRules(true, true, typeof(NTAccount));
                        // Any Allow rule for any account sets the flag, whatever rights it grants;
                        // if there are only Deny rules, nothing is written.
                        foreach (FileSystemAccessRule rule in rules)
                        {
                            if (rule.AccessControlType == AccessControlType.Allow)
                            {
                                writeAllowed = true;
                                break;
                            }
                        }
                        #endregion
 
                        if (writeAllowed)
                        {
                            //先删除原先已存在的bmp
                            if (File.Exists(bmpPath))
                            {
                                // Deleting first means a failed extraction leaves no stale image
                                // from an earlier run.
                                File.Delete(bmpPath);
                            }
 
                            //第一次尝试：使用dwg原始文件
                            try
                            {
                                GetDwgImage(dwgPath, bmpPath);
                            }
                            catch (IOException)
                            {

                                //第二次尝试：在bmp所在目录创建dwg文件副本
                                try
                                {
                                    // Example: plan.dwg with output D:\out\p.bmp gives
                                    // D:\out\plan_Temp.dwg; an existing file of that name is
                                    // replaced.
                                    string tempDwgPath = Path.Combine(Path.GetDirectoryName(bmpPath),
                                        Path.GetFileNameWithoutExtension(dwgPath) + "_Temp.dwg");
                                    if (File.Exists(tempDwgPath))
                                    {
                                        File.Delete(tempDwgPath);
                                    }
                                    File.Copy(dwgPath, tempDwgPath);
                                    try
                                    {
                                        GetDwgImage(tempDwgPath, bmpPath);
                                    }
                                    finally
                                    {
                                        // The copy is removed whether extraction succeeds or
                                        // throws.
                                        if (File.Exists(tempDwgPath))
                                        {
                                            File.Delete(tempDwgPath);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
 
                                }
                            }
                            catch (Exception)
                            {
 
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
 
            }
        }
 
        /// <summary>
        /// Reads the embedded preview from dwgFileName and saves it at bmpFileName; exceptions from
        /// reading, decoding or saving reach the caller.
        /// </summary>
        public static void GetDwgImage(string dwgFileName, string bmpFileName)
        {
            int thumbnailOffset = 0; //thumbnail offset addr
            int beginOfBmp = 0;
            int bmpSize = 0;
            MemoryStream ss = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ss);
            Image image = null;
            using FileStream fs = new FileStream(dwgFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using BinaryReader br = new BinaryReader(fs);
 
            // The Int32 at byte 13 is the absolute position of the preview section.
            fs.Seek(13, SeekOrigin.Begin);
            thumbnailOffset = br.ReadInt32();
 
            // At section + 30 come a one-byte image code, then the image's absolute start and its
            // byte length.
            fs.Seek(thumbnailOffset + 30, SeekOrigin.Begin);
 
            byte imageCode = br.ReadByte();
 
            beginOfBmp = br.ReadInt32();
            bmpSize = br.ReadInt32();
 
            fs.Seek(beginOfBmp + 14, SeekOrigin.Begin);
 
            short bitCount = br.ReadInt16();
 
            // The bit count at beginOfBmp + 14 sizes the palette that comes before the pixels;
            // the copied block begins at beginOfBmp.
            fs.Seek(beginOfBmp, SeekOrigin.Begin);
 
            byte[] data = br.ReadBytes(bmpSize);
            // Code 2 is a BMP stored without its file header, which Image.FromStream needs.
            if (imageCode == 2)
            {
                bw.Write((short)0x4D42);
                // File size is the 14 header bytes plus the copied bytes; the next Int32 fills
                // both reserved fields.
                bw.Write(14 + data.Length);
                bw.Write(0);
                // Pixel offset is the 14-byte file header, a 40-byte info header and a palette of
                // 4 bytes per entry at 8 bits or fewer. Example: bitCount 8 gives 4<<8 = 1024,
                // offset 1078; bitCount 24 gives 54.
                bw.Write(14 + 40 + (bitCount < 9 ? 4 << bitCount : 0));
            }
            bw.Write(data);
            br.Close();
            fs.Close();
            ss.Seek(0, SeekOrigin.Begin);
            // Rewinds so decoding starts at the header; the stream stays open until the image is
            // saved.
            image = Image.FromStream(ss);
            image.Save(bmpFileName, ImageFormat.Bmp);
            bw.Close();
            ss.Close();
            image.Dispose();
        }
 
        /// <summary>
        /// Draws input at the origin onto a new bitmap of the requested format with the same
        /// resolution; the caller owns the returned bitmap.
        /// </summary>
        private static Bitmap changePixelFormat(Bitmap input, PixelFormat format)
        {
            Bitmap result = new Bitmap(input.Width, input.Height, format);
            result.SetResolution(input.HorizontalResolution, input.VerticalResolution);
            Graphics g = Graphics.FromImage(result);
            g.DrawImage(input, 0, 0);
            g.Dispose();
            return result;
        }
    }
 
}
