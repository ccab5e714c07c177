/*
 * Turns RTF text that links pictures through INCLUDEPICTURE fields into RTF with the pictures
 * embedded. EmbedImageInRTF walks each such field by brace matching and pulls the path out of the
 * field code. ExtensionIndex trims the path after its image extension. ResolveImagePath maps web
 * URLs to local folders read from sysmsl through oSQL. The private GetImage fetches the bytes from
 * a WCF file-handling service whose endpoint name comes from GetServicePrefix, and the byte
 * overloads encode them as an RTF pict body, resizing first through ResizeImage when a width and
 * DPI are given.
 */
using System;
using System.IO;
using System.Drawing;
using System.Web;
using System.Drawing.Imaging;
using System.Data;
using System.ServiceModel;
using TelvaVan;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using RennoZa.GARLADORFileHandlingServiceReference;

namespace RennoZa
{
    /// <summary>
    /// Holds the query object used for the sysmsl lookup and an optional virtual path that
    /// overrides the web request's application path when naming the service endpoint.
    /// </summary>
    public class RTFImage
    {
        /// <summary>
        /// Only ResolveImagePath reads it, to fetch the depot and image folders for web image
        /// paths.
        /// </summary>
        public SqlSelect oSQL = new SqlSelect();
        /// <summary>
        /// Left empty, GetServicePrefix falls back to HttpContext.Current, so that call needs a
        /// live web request.
        /// </summary>
        string virtualPath = "";

        public RTFImage()
        {
        }

        public RTFImage(SqlSelect sqlObj)
        {
            oSQL = sqlObj;
        }

        public RTFImage(SqlSelect sqlObj, string inVirtualPath)
        {
            oSQL = sqlObj;
            virtualPath = inVirtualPath;
        }
        /// <summary>
        /// Width and DPI of zero mean pictures are embedded at their stored size, with no resizing.
        /// </summary>
        public virtual string EmbedImageInRTF(string RTFCode)        
        {
            return EmbedImageInRTF(RTFCode, 0, 0);
        }

        /// <summary>
        /// Returns the rewritten RTF, or the input unchanged when it has no INCLUDEPICTURE or
        /// anything throws. Each field whose image is found is replaced by a "{\pict...}" group. A
        /// field that already holds a pict is copied through as it is.
        /// </summary>
        public virtual string EmbedImageInRTF(string RTFCode, int imageWidth, int imageDpi)        
        {
            string RetRTFCode = string.Empty;
            string fieldCode = string.Empty;
            try
            {
                // An empty input returns an empty string without any scanning.
                if(RTFCode.Length == 0)
                    return "";

                int fcIndex = RTFCode.IndexOf("INCLUDEPICTURE");
                
                if (fcIndex == -1)
                    return RTFCode;

                string temp = string.Empty;
                string tempCode = string.Empty;
                string imageFile = string.Empty;
                int fldInstStrat;
                int fldInstEnd;
                int pictStrat;
                int startBrace = 0;
                bool readFldInst = false;


                temp = RTFCode;

                // temp is the unprocessed remainder and RetRTFCode the output so far; each pass
                // moves text from temp into RetRTFCode, so the search always restarts on the
                // shrinking remainder.
                while (fcIndex > -1)
                {
                    // Only the text before the keyword is searched, so LastIndexOf finds the field
                    // opener nearest to this INCLUDEPICTURE.
                    tempCode = temp.Substring(0, fcIndex);

                    // The fldedit form is tried first; the plain "{\field{\*\fldinst " form is
                    // only the fallback.
                    fldInstStrat = tempCode.LastIndexOf("{\\field\\fldedit{\\*\\fldinst ");
                    if (fldInstStrat == -1)
                        fldInstStrat = tempCode.LastIndexOf("{\\field{\\*\\fldinst ");

                    fldInstEnd = 0;
                    if (fldInstStrat > -1)
                    {
                        // Counts the field's own opening brace, which is copied to the output on
                        // the next line while fieldCode starts just after it.
                        startBrace = 1;
                        //write temp upto field strat
                        RetRTFCode += temp.Substring(0, fldInstStrat + 1);

                        fieldCode = temp.Substring(fldInstStrat + 1);

                        // Brace matching moves fldInstEnd to just past the brace that closes the
                        // field. Example: for fieldCode "\field{\*\fldinst X}{\fldrslt Y}}", the
                        // depth goes 1→2→1→2→1→0 and stops after the last "}".
                        while (fieldCode.Length > 0 && startBrace != 0)
                        {
                            // A "}" that comes before the next "{", or with no "{" left, closes
                            // one level.
                            if (fieldCode.IndexOf("}", fldInstEnd) > -1 && ((fieldCode.IndexOf("{", fldInstEnd) > fieldCode.IndexOf("}", fldInstEnd)) || (fieldCode.IndexOf("{", fldInstEnd) == -1 && fieldCode.IndexOf("}", fldInstEnd) > -1)))
                            {
                                startBrace--;
                                fldInstEnd = fieldCode.IndexOf("}", fldInstEnd) + 1;
                            }
                            else if ((fieldCode.IndexOf("{", fldInstEnd) < fieldCode.IndexOf("}", fldInstEnd)))
                            {
                                startBrace++;
                                fldInstEnd = fieldCode.IndexOf("{", fldInstEnd) + 1;
                            }
                            else
                            {
                                // Reached only when no "}" remains after fldInstEnd, so the field
                                // is taken to run to the end of the text.
                                fldInstEnd = fieldCode.Length;
                                startBrace = 0;
                            }
                            // Set once the scan has run at least one step; an empty fieldCode
                            // leaves it false.
                            readFldInst = true;
                        }


                        if (readFldInst)
                        {
                            //check if already RTF field already have image, if yes no need to change field
                            pictStrat = fieldCode.IndexOf("{\\pict");
                            // A pict inside the matched field means the image is already embedded,
                            // so the whole field is kept verbatim.
                            if (pictStrat > -1 && pictStrat < fldInstEnd)
                            {
                                //keep temp fldCode which partially read to return value ant reduce loop code length
                                RetRTFCode += fieldCode.Substring(0, fldInstEnd);
                                temp = fieldCode.Substring(fldInstEnd);

                            }
                            else
                            {
                                try
                                {
                                    //read image file path from field code
                                    int ifIndex = fieldCode.IndexOf("INCLUDEPICTURE ");

                                    int idx = fieldCode.IndexOf("\"", ifIndex + 15);
                                    // "INCLUDEPICTURE " is 15 characters, so ifIndex + 15 is the
                                    // first character of the argument. When that is a quote,
                                    // reading starts one character later. Either way the text may
                                    // run on into switches, quotes or the "}", which the extension
                                    // trim below removes.
                                    if (fieldCode.IndexOf("\"", ifIndex + 15) == ifIndex + 15)
                                        imageFile = fieldCode.Substring(ifIndex + 16, fieldCode.IndexOf("}", ifIndex + 15) - (ifIndex + 15)).Trim();
                                    else
                                    {
                                        imageFile = fieldCode.Substring(ifIndex + 15, fieldCode.IndexOf("}", ifIndex + 15) - (ifIndex + 15)).Trim();
                                    }
                                    // Key is the extension's length and Value its position.
                                    // Example: "C:\x\a.png\" \d}" has ".png" at 6 with length 4,
                                    // giving "C:\x\a.png".
                                    KeyValuePair<int, int> extensionStartLength = ExtensionIndex(imageFile);
                                    if (extensionStartLength.Key > 0)
                                    {
                                        imageFile = imageFile.Substring(0, extensionStartLength.Value + extensionStartLength.Key);
                                    }
                                    else
                                    {
                                        // No known extension means no usable path; the empty
                                        // string still goes to the fallback fetch below.
                                        imageFile = "";
                                    }

                                    bool imageDone = false;
                                    if (imageFile != "")
                                    {
                                        // Covers an argument with switches before the quoted path,
                                        // e.g. "\d "C:\x\a.png" becomes "C:\x\a.png" after the
                                        // first quote.
                                        if (!File.Exists(imageFile))
                                        {
                                            //if file path not found between field code try path after quotation mark within field code
                                            if (imageFile.IndexOf("\"") > -1)
                                                imageFile = imageFile.Substring(imageFile.IndexOf("\"") + 1);
                                        }

                                        // Web URLs may map to a local folder here; local paths
                                        // only get their slashes turned to backslashes.
                                        imageFile = ResolveImagePath(imageFile, extensionStartLength);

                                        //check if image file is found at given path 
                                        if (File.Exists(imageFile) && new FileInfo(imageFile).Length > 0)
                                        {
                                            // The output already ends with the field's "{", so the
                                            // pict body plus "}" forms a complete group in place
                                            // of the whole field.
                                            imageDone = true;
                                            //embeded pict if found within field code
                                            RetRTFCode = RetRTFCode + GetImage(imageFile, imageWidth, imageDpi) + "}";

                                            //trim temp code which embeded image found
                                            temp = fieldCode.Substring(fldInstEnd);
                                        }
                                    }

                                    if (!imageDone)
                                    {
                                        // Missing or empty local files, and unmapped URLs, are
                                        // still handed to the service, which can fetch over HTTP.
                                        // If it returns nothing, GetImage gives "" and the field
                                        // becomes an empty "{}" group.
                                        RetRTFCode = RetRTFCode + GetImage(imageFile, imageWidth, imageDpi) + "}";

                                        //trim temp code which embeded image found
                                        temp = fieldCode.Substring(fldInstEnd);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The output already holds the field's opening brace, so
                                    // appending fieldCode up to fldInstEnd restores the field
                                    // unchanged.
                                    RetRTFCode += fieldCode.Substring(0, fldInstEnd);
                                    temp = fieldCode.Substring(fldInstEnd);
                                }
                            }
                        }
                        else
                        {
                            temp = fieldCode;
                        }
                    }
                    else
                    {
                        //no image for this gif retain same and trim temp for next itration
                        RetRTFCode += temp.Substring(0, fcIndex + 14);

                        // With no field opener before the keyword, the text is copied through the
                        // 14-character word so the next search starts after it.
                        temp = temp.Substring(fcIndex + 14);

                    }

                    fcIndex = temp.IndexOf("INCLUDEPICTURE");

                }



                // Text after the last keyword is appended unchanged.
                return RetRTFCode + temp;
            }
            catch (Exception ex)
            {
                // Any failure discards the partial output and returns the original RTF.
                return RTFCode;
            }
        }

        /// <summary>
        /// Returns lcImagePath unchanged when a URL matches neither configured web folder, or when
        /// an exception occurs.
        /// </summary>
        public string ResolveImagePath(string lcImagePath, KeyValuePair<int, int> extInfo)
        {
            string retImagePath = lcImagePath;
            try
            {

                // The name and directory are split here so only the directory is compared against
                // the configured web folders.
                string lcImageName = Path.GetFileName(lcImagePath).Trim();
                string imgSrcDir = Path.GetDirectoryName(lcImagePath);


                //web image paths are mapped to the local depot or image directory configured in sysmsl

                if (lcImagePath.ToUpper().IndexOf("HTTP:") > -1 || (lcImagePath.ToUpper().IndexOf("HTTPS:") > -1))
                {
                    string depotDir = "";
                    string imgdepotDir = "";
                    string lcImageDir = "";
                    string lcImgFinalDir = "";

                    // Only the first row of sysmsl is read. With no row, all four folders stay as
                    // bare separators, so a URL directory will not match them.
                    string strSql = "SELECT imgdepotdir, depotdir, imagedir, imgfinaldir from sysmsl";

                    DataTable oDt = this.oSQL.SimpleSelect(strSql);
                    if (oDt.Rows.Count > 0)
                    {
                        depotDir = oDt.Rows[0]["depotdir"].ToString().Trim();
                        imgdepotDir = oDt.Rows[0]["imgdepotdir"].ToString().Trim();
                        lcImageDir = oDt.Rows[0]["imagedir"].ToString().Trim();
                        lcImgFinalDir = oDt.Rows[0]["imgfinaldir"].ToString().Trim();
                    }

                    // Local folders end with a backslash and web folders with a forward slash, so
                    // the comparison and concatenation below agree on separators.
                    if (!depotDir.EndsWith(@"\")) depotDir += @"\";
                    if (!imgdepotDir.EndsWith(@"/")) imgdepotDir += @"/";
                    if (!lcImageDir.EndsWith(@"\")) lcImageDir += @"\";
                    if (!lcImgFinalDir.EndsWith(@"/")) lcImgFinalDir += @"/";

                    depotDir = depotDir.Replace(@"/", @"\");
                    imgdepotDir = imgdepotDir.Replace(@"\", "/");
                    lcImageDir = lcImageDir.Replace(@"/", @"\");
                    lcImgFinalDir = lcImgFinalDir.Replace(@"\", "/");


                    if (imgSrcDir.ToUpper().IndexOf("HTTP:\\") == 0)
                        imgSrcDir = "HTTP://" + imgSrcDir.Substring(6).Replace(@"\", "/");
                    else if (imgSrcDir.ToUpper().IndexOf("HTTPS:\\") == 0)
                        imgSrcDir = "HTTPS://" + imgSrcDir.Substring(7).Replace(@"\", "/");
                    if (!imgSrcDir.EndsWith("/")) imgSrcDir += "/";

                    // Compared without case. A match on imgdepotdir maps to depotdir plus the file
                    // name; a match on imgfinaldir maps to imagedir plus the file name.
                    if (imgdepotDir.ToUpper().Trim() == imgSrcDir.ToUpper().Trim())
                    {
                        retImagePath = depotDir + lcImageName;
                    }
                    else if (lcImgFinalDir.ToUpper().Trim() == imgSrcDir.ToUpper().Trim())
                    {
                        retImagePath = lcImageDir + lcImageName;
                    }

                }
                else
                {
                    retImagePath = lcImagePath.Replace(@"/", @"\");
                }

            }
            catch (Exception ex)
            {
                return retImagePath;
            }

            return retImagePath;

        }

        /// <summary>
        /// Returns an RTF pict body for the file at path, or "" if the service call fails, returns
        /// no bytes, or decoding throws.
        /// </summary>
        private string GetImage(string path, int imageWidth, int imageDpi)
        {
            try
            {
                FileRequestInformation oFileRequestInformation = new FileRequestInformation();
                
                // Spaces are removed from the extension before it selects the output encoding in
                // the byte overload.
                string imageExt = System.IO.Path.GetExtension(path).Replace(" ", "");
                oFileRequestInformation.FilePath = path;
                
                ImageFileData oFileResponse = null;
                // The endpoint configuration name is the application prefix plus "WSFileHandling".
                // For example, "/App/Sub" gives "APP_SUBWSFileHandling".
                FileHandlingServiceContractClient oFileClient = new FileHandlingServiceContractClient(String.Format("{0}WSFileHandling", GetServicePrefix()));                

                oFileClient.Open();
                // Paths starting with "http" go to the HTTP fetch operation and all others to the
                // file fetch. Service errors are swallowed, leaving oFileResponse null.
                try
                {
                    if(path.ToLower().StartsWith("http"))
                        oFileResponse = oFileClient.GetImageFileOverHttp(oFileRequestInformation);
                    else
                        oFileResponse = oFileClient.GetImageFile(oFileRequestInformation);
                }
                catch { }
                finally
                {
                    // A faulted channel is aborted before the Close call that follows.
                    if (oFileClient.State == CommunicationState.Faulted)
                        oFileClient.Abort();
                }
                oFileClient.Close();

                string RetVal = "";

                if(oFileResponse != null && oFileResponse.ImageFileByteArray != null)
                {
                    RetVal = this.GetImage(oFileResponse.ImageFileByteArray, imageExt, imageWidth, imageDpi);                            
                }
                else
                {
                    RetVal = "";
                }

                return RetVal;

            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Same encoding as the four-argument overload, with no resize option.
        /// </summary>
        public string GetImage(byte[] imgBytes, string format)
        {
            string sbImekCode = string.Empty;

            using (MemoryStream ms = new MemoryStream())
            {
                ImageConverter ic = new ImageConverter();
                Image img = ic.ConvertFrom(imgBytes) as Image;

                // GIFs are re-encoded as PNG, JPG and JPEG stay JPEG, and every other format also
                // becomes PNG. The match is on the extension text, not on the decoded image.
                if (format.ToUpper() == ".GIF")
                {
                    img.Save(ms, ImageFormat.Png);
                    // picw and pich carry the pixel size, and the image bytes follow "\bin " as
                    // uppercase hex with the dashes from BitConverter removed.
                    sbImekCode = @"\pict\pngblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);

                    
                }
                else if (format.ToUpper() == ".JPG" || format.ToUpper() == ".JPEG")
                {
                    img.Save(ms, ImageFormat.Jpeg);
                    sbImekCode = @"\pict\jpegblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);
                    
                }
                else
                {
                    //convert other then png,jpeg,gif  formate to png before generate RTF image.
                    img.Save(ms, ImageFormat.Png);
                    sbImekCode = @"\pict\pngblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);
                }
                try
                {
                    img.Dispose();
                    img = null;
                }
                catch (Exception e)
                {

                }

            }

            return sbImekCode;
        }

        public string GetImage(byte[] imgBytes, string format, int imageWidth, int imageDpi)
        {
            string sbImekCode = string.Empty;

            using (MemoryStream ms = new MemoryStream())
            {
                ImageConverter ic = new ImageConverter();
                Image img = ic.ConvertFrom(imgBytes) as Image;
                // Resizing happens only when both width and DPI are non-zero; one zero value keeps
                // the original size.
                if (imageWidth != 0 && imageDpi != 0)
                {
                    img = this.ResizeImage(img, imageWidth, imageDpi);
                }

                if (format.ToUpper() == ".GIF")
                {
                    img.Save(ms, ImageFormat.Png);
                    sbImekCode = @"\pict\pngblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);


                }
                else if (format.ToUpper() == ".JPG" || format.ToUpper() == ".JPEG")
                {
                    img.Save(ms, ImageFormat.Jpeg);
                    sbImekCode = @"\pict\jpegblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);

                }
                else
                {
                    //convert other then png,jpeg,gif  formate to png before generate RTF image.
                    img.Save(ms, ImageFormat.Png);
                    sbImekCode = @"\pict\pngblip\picw" + img.Width.ToString() + @"\pich" + img.Height.ToString() + @"\bin " + BitConverter.ToString(ms.ToArray(), 0).Replace("-", string.Empty);
                }

                try
                {
                    img.Dispose();
                    img = null;
                }
                catch (Exception e)
                {

                }


            }

            return sbImekCode;
        }

        /// <summary>
        /// Copies at most length bytes, shrinking each read to what remains. Example: length 10 and
        /// buffer 4 reads 4, 4, then 2; the count then drops to 0, Read returns 0 and the loop
        /// ends.
        /// </summary>
        private void CopyLength(Stream to, Stream from, long length, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];

            // The buffer is allocated at full size before bufferSize may be reduced, so later
            // reads never exceed the array.
            if (length < bufferSize)
                bufferSize = (int)length;

            int read;
            while (length >= 0 && (read = from.Read(buffer, 0, bufferSize)) != 0)
            {
                to.Write(buffer, 0, read);
                length -= read;
                if (length < bufferSize)
                    bufferSize = (int)length;
            }
        }

        /// <summary>
        /// Returns the matched extension's length as Key and its first position, case-insensitive,
        /// as Value. (0, 0) means none was found, which callers test through Key.
        /// </summary>
        private KeyValuePair<int, int> ExtensionIndex(string imageFile)
        {
            // ".tiff" is listed before ".tif". A ".tif" entry listed first would match inside
            // ".tiff" and cut off the final "f".
            Dictionary<int, string> imgExts = new Dictionary<int, string>() { { 1, ".jpg" }, { 2, ".gif" }, { 3, ".tiff" }, { 4, ".jpeg" }, { 5, ".tif" }, { 6, ".png" }, { 7, ".bmp" } };
            foreach (KeyValuePair<int, string> imgExt in imgExts)
            {
                if (imageFile.ToLower().IndexOf(imgExt.Value) > -1)
                {
                    return new KeyValuePair<int, int>(imgExt.Value.Length, imageFile.ToLower().IndexOf(imgExt.Value));
                }
            }
            return new KeyValuePair<int, int>(0, 0);
        }

        /// <summary>
        /// Scales to newWidth with the aspect ratio kept and stamps the DPI on the result; a null
        /// image is returned as null.
        /// </summary>
        public Image ResizeImage(Image oImage, int newWidth, int imageDpi)
        {
            if (oImage != null)
            {

                // Example: 800x600 resized to 400 gives a ratio of 0.5 and a height of 300.
                var ratio = (double)newWidth / oImage.Width;

                int newHeight = (int)Math.Round(oImage.Height * ratio);

                // The stream is not disposed because Image.FromStream needs it open while the
                // returned image is in use.
                MemoryStream oMemoryStream = new MemoryStream();
                Bitmap oTempBitmap = new Bitmap(newWidth, newHeight);

                Graphics oGraphic = Graphics.FromImage(oTempBitmap);

                // This only sets the DPI metadata; the pixel size is set by the Bitmap constructor
                // above.
                oTempBitmap.SetResolution(imageDpi, imageDpi);

                oGraphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.Default;
                oGraphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                oGraphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;

                Rectangle oRectangle = new Rectangle(0, 0, newWidth, newHeight);
                oGraphic.DrawImage(oImage, oRectangle);

                oTempBitmap.Save(oMemoryStream, ImageFormat.Png);

                oTempBitmap.Dispose();
                oGraphic.Dispose();

                // The PNG round trip gives a plain image, independent of the temporary bitmap
                // disposed above.
                return Image.FromStream(oMemoryStream);
            }
            else
                return oImage;
        }
        
        /// <summary>
        /// Builds the service endpoint prefix from the application's virtual path.
        /// </summary>
        /// <returns></returns>
        private string GetServicePrefix()
        {
            if (virtualPath == "")
            {
                HttpRequest request = HttpContext.Current.Request;
                string appPath = request.ApplicationPath;
                // Drops the leading "/" and turns remaining slashes into underscores in upper
                // case. Example: "/App/Sub" becomes "APP_SUB", and a root path "/" becomes "".
                string RetVal = appPath.Substring(1).Replace('/', '_').ToUpper();
                return RetVal;
            }
            else
            {
                string appPath = virtualPath;
                string RetVal = appPath.Substring(1).Replace('/', '_').ToUpper();
                return RetVal;
            }

        }


    }
}
