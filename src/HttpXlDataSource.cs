/*
 * Reads and writes report data over HTTP against a service at localhost:Port/rptReporting. Each
 * public method passes an anonymous object to BuildUri, whose properties become query parameters,
 * then sends a GET or POST and returns the body as a string or an in-memory stream. Port, ClientId
 * and Log are set by the caller before any request, and Log receives every exception. After an
 * exception the getters return null and the setters return without reporting it. Template and
 * render data each use a single request type, read by GET and written by POST.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace XlReport.Report
{
    public class HttpXlDataSource : IXlDataSource
    {
        /// <summary>
        /// Values run on from 1, so kRender is 2, kTemplateFill 3, kRenderFill 4, kRptList 5 and
        /// kCheckedRptList 6, and they are sent as integers in the reqType parameter.
        /// </summary>
        private enum ReqType
        {
            kTemplate = 1, kRender, kTemplateFill, kRenderFill, kRptList, kCheckedRptList,
        }

        public int Port { get; set; }
        public string ClientId { get; set; }
        public ILog Log { get; set; }

        private string GetUrl()
        {
            // Port is formatted as it is, so if it is never set the URL points at port 0.
            return "http://localhost:" + Port.ToString() + "/rptReporting";
        }

        public string GetReportList()
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kRptList }));
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public string GetCheckedReportList()
        {
            try
            {
                // Same request as GetReportList except for type 6.
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kCheckedRptList }));
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public string GetTemplateFillData(string reportId)
        {
            try
            {
                // Per-report requests add reportId and the client id to the query as well as the
                // type.
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kTemplateFill, reportId = reportId, client = ClientId }));
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public Stream GetTemplateData(string reportId)
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kTemplate, reportId = reportId, client = ClientId }));
                request.Method = "GET";
                // The body is copied into a MemoryStream so the response can be closed before
                // returning, and the position is reset to 0 so the caller reads from the start;
                // the caller owns the returned stream.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream src = response.GetResponseStream();
                Stream stream = new MemoryStream();
                src.CopyTo(stream);
                response.Close();
                stream.Position = 0L;
                return stream;
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public void SetTemplateData(string reportId, Stream data)
        {
            try
            {
                // Uses the same kTemplate type as GetTemplateData, and the POST method is what
                // marks this as a write.
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kTemplate, reportId = reportId, client = ClientId }));
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                // ContentLength is the whole stream length, while CopyTo sends from the current
                // position, so the two match only when data is at position 0.
                request.ContentLength = data.Length;
                using (Stream dest = request.GetRequestStream())
                    data.CopyTo(dest);
                // GetResponse completes the upload, and its body is discarded; an error status
                // raises a WebException, which goes to Log.
                request.GetResponse().Close();
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        public string GetRenderFillData(string reportId)
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kRenderFill, reportId = reportId, client = ClientId }));
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public Stream GetRenderData(string reportId)
        {
            try
            {
                // Render data is fetched like template data but with type kRender.
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kRender, reportId = reportId, client = ClientId }));
                request.Method = "GET";
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream src = response.GetResponseStream();
                Stream stream = new MemoryStream();
                src.CopyTo(stream);
                response.Close();
                stream.Position = 0L;
                return stream;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public void SetRenderData(string reportId, Stream data)
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(BuildUri(new { reqType = (int)ReqType.kRender, reportId = reportId, client = ClientId }));
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                request.ContentLength = data.Length;
                using (Stream dest = request.GetRequestStream())
                    data.CopyTo(dest);
                request.GetResponse().Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// The '?' is added only when the query string is non-empty.
        /// </summary>
        private string BuildUri(object query)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GetUrl());
            string q = BuildQuery(query);
            if (!string.IsNullOrEmpty(q))
            {
                sb.Append('?');
                sb.Append(q);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns each public property into name=value, joined by '&amp;'; for example reqType 1,
        /// reportId r1 and client c give reqType=1&amp;reportId=r1&amp;client=c. A null value
        /// leaves just name=.
        /// </summary>
        private string BuildQuery(object query)
        {
            StringBuilder sb = new StringBuilder();
            PropertyInfo[] props = query.GetType().GetProperties();
            foreach(PropertyInfo prop in props)
            {
                if (sb.Length > 0) {
                    sb.Append('&');
                }
                sb.Append(prop.Name);
                sb.Append('=');
                sb.Append(prop.GetValue(query));
            }
            return sb.ToString();
        }
    }
}
