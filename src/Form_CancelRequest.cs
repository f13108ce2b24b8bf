/*
 * Runs a single VIES VAT check in a small borderless window, taking a country code, a fiscal code
 * and an output file path from the command line. Once the form is shown, a worker thread posts the
 * check form over HTTP, pulls the result table out of the returned HTML and writes a three-line
 * text answer to the given path. Bad arguments and request failures write an error text to
 * vies.txt instead. Every path, the cancel button included, ends by terminating the whole process
 * with exit code 0, so callers learn the outcome only from the files.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Web;
using System.Text;
using System.IO;
using System.Threading;


namespace VIES
{
    public class Form_CancelRequest : System.Windows.Forms.Form
    {
        #region Definitie componente
        /// <summary>
        /// Holds, in order, the country code, the fiscal code without country prefix, and the
        /// output file path; only a length of exactly 3 is accepted.
        /// </summary>
        private string[] _args;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btn_Cancel;
        private System.Windows.Forms.Label lbl_Tara;
        private System.Windows.Forms.Label lbl_CodFiscal;
        #endregion


        public Form_CancelRequest(string[] args)
        {
            InitializeComponent();

            _args = args;

            // An invalid argument list is reported before the window ever appears, and the process
            // ends here.
            if (_args == null || _args.Length != 3)
            {
                SetResponse("vies.txt", "Parametri incorecti!");

                ExitApplication();
            }
        }

        /// <summary>
        /// The slow request runs on its own thread so the UI thread keeps pumping messages and the
        /// Anuleaza button (or Escape, via CancelButton) can still end the process mid-request.
        /// </summary>
        private void Form_CancelRequest_Shown(object sender, EventArgs e)
        {
            //instanta de thread pentru aiul de procesare
            Thread t = new Thread(GetInfoTert);
            // The thread is marked STA before Start, since the apartment state cannot be changed
            // once the thread is running.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Aceasta procedura este executata intr-un STA thread
        /// </summary>
        private void GetInfoTert()
        {
            string path, raspuns;

            // Checked again because this runs on the worker thread; the constructor normally has
            // already exited the process for bad input.
            if (_args == null || _args.Length != 3)
            {
                path = "vies.txt";
                raspuns = "Parametri incorecti!";
            }
            else
            {
                /*
                 * this.Invoke - va executa actiunile in thread-ul principal al interfetei
                 * astfel procesarile lente nu vor influenta interfata grafica.
                 */
                this.Invoke(new MethodInvoker(() =>
                {
                    // Controls may only be touched from the thread that created them, hence the
                    // marshalling through Invoke.
                    lbl_Tara.Text = "Tara: " + _args[0];
                    lbl_CodFiscal.Text = "Cod fiscal: " + _args[1];
                }));

                // The third argument is the success file; it is swapped for vies.txt only when the
                // answer starts with "Eroare".
                path = _args[2];

                raspuns = GetResponseFromVIES(_args[0], _args[1]);

                // The catch blocks below return text starting with "Eroare". Such results go to
                // vies.txt instead of the requested path, so the caller must check both files.
                if (raspuns.StartsWith("Eroare"))
                {
                    path = "vies.txt";
                }
            }

            SetResponse(path, raspuns);

            ExitApplication();
        }

        /// <summary>
        /// Aceasta procedura solictica informatiile tertului pe baza parametrilor transmisi (se introduc in Post-ul web)
        /// si transmite solicitarea prin HTTPS. La un raspuns valid se procesaza (codul HTML) si se returneaza informatiile
        /// cautate sub forma de returnValue string
        /// </summary>
        /// <param name="tara">codul tarii tertului</param>
        /// <param name="cod_fiscal">codul fiscal, fara prefixul tarii</param>
        /// <returns>string ce contine informatiile tertului</returns>
        private string GetResponseFromVIES(string tara, string cod_fiscal)
        {
            List<string> arrParams = new List<string>();

            // The VIES_URL environment variable overrides the built-in address when set.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("VIES_URL") ?? "https://ec.europa.eu/taxation_customs/vies/vatResponse.html");
            req.Method = "POST";
            // Redirects are not followed, so only the body returned by this exact address is
            // parsed.
            req.AllowAutoRedirect = false;
            req.ContentType = "application/x-www-form-urlencoded";
            req.Credentials = CredentialCache.DefaultCredentials;

            arrParams.Add("memberStateCode=" + HttpUtility.UrlEncode(tara));
            arrParams.Add("number=" + HttpUtility.UrlEncode(cod_fiscal));
            // The trader and requester fields are sent empty; only the two user values are
            // URL-encoded.
            arrParams.Add("traderName=");
            arrParams.Add("traderStreet=");
            arrParams.Add("traderPostalCode=");
            arrParams.Add("traderCity=");
            arrParams.Add("requesterMemberStateCode=");
            arrParams.Add("requesterNumber=");
            arrParams.Add("action=check");
            arrParams.Add("check=Verificare");

            // The body is encoded with code page 1252, and ContentLength must match these bytes
            // exactly or writing the stream fails.
            Encoding encoding = Encoding.GetEncoding(1252);
            byte[] postBytes = encoding.GetBytes(string.Join("&", arrParams.ToArray()));
            req.ContentLength = postBytes.Length;
            // 5000 ms limit; a timeout surfaces as an exception caught below and becomes an
            // "Eroare:" answer.
            req.Timeout = 5000;

            Stream reqstream;

            try
            {
                reqstream = req.GetRequestStream();
            }
            catch (Exception msg)
            {
                return "Eroare:" + msg.Message;
            }

            reqstream.Write(postBytes, 0, postBytes.Length);            
            reqstream.Close();
            
            HttpWebResponse httpResponse;
            try
            {
                // An HTTP error status such as 404 or 500 makes GetResponse throw a WebException,
                // so it too ends up as "Eroare:" text.
                httpResponse = req.GetResponse() as HttpWebResponse;
            }
            catch (Exception msg)
            {
                return "Eroare:" + msg.Message;
            }

            StreamReader sr = new StreamReader(httpResponse.GetResponseStream());

            string res;
            try
            {
                res = sr.ReadToEnd();
            }
            catch (Exception msg)
            {
                return "Eroare:" + msg.Message;
            }
            sr.Close();
            httpResponse.Close();

            req = null;

            // If the result table is missing, all three values below are empty and the answer is
            // still written to the requested path, not vies.txt.
            string vatResponse = GetStringBetween(res, "<table id=\"vatResponseFormTable\">", "</table>");
            string validationResult = ReplaceChars(GetStringBetween(vatResponse, "<span class=\"validStyle\">", "</span>"));
            // The Name row's cell tags are stripped, e.g. "<td>X SRL</td>" becomes "X SRL" before
            // entity cleanup.
            string trName = ReplaceChars(GetStringBetween(vatResponse, "<td class=\"labelStyle\">Name</td>", "</tr>").Trim().Replace("<td>", "").Trim().Replace("</td>", "").Trim());
            string trAdress = ReplaceChars(GetStringBetween(vatResponse, "<td class=\"labelStyle\">Address</td>", "</tr>").Trim().Replace("<td>", "").Trim().Replace("</td>", "").Trim());

            // The result takes the form "Raspuns:<status>", "Denumire:<name>", "Adresa:<address>",
            // joined with Environment.NewLine.
            return "Raspuns:" + validationResult + Environment.NewLine + "Denumire:" + trName + Environment.NewLine + "Adresa:" + trAdress;
        }

        private string GetStringBetween(string mainString, string firstString, string lastString, bool returnNullIfNotFound = false)
        {
            string returnValue = "";

            // Both markers are matched case-insensitively; e.g. "a<b>X</b>" with "<b>" and "</b>"
            // gives startIndex 1, remainder "X</b>", endIndex 1, result "X". A missing start
            // marker yields "".
            int startIndex = mainString.IndexOf(firstString, StringComparison.InvariantCultureIgnoreCase);
            if (startIndex < 0)
            {
                return returnValue;
            }
            // Ignore the first index, since we already know it.
            returnValue = mainString.Substring(startIndex + firstString.Length).Trim();
            // Find the last index.
            int endIndex = returnValue.IndexOf(lastString, StringComparison.InvariantCultureIgnoreCase);
            // If the end marker is missing, the whole trimmed remainder is returned; if it sits
            // right at the start, the value is empty.
            if (endIndex < 0)
            {
                return returnValue;
            }
            // Get the return Value.
            return returnValue.Substring(0, endIndex);
        }
              
        public string ReplaceChars(string sResult)
        {
            // The two arrays pair up by index and must stay the same length. Replacements run in
            // order, so "A&amp;B<br />C" becomes "AandB C" after the final Trim.
            string[] originalArray = new[] { "<br />", "&nbsp;", "&quot;", "&amp;", "&pound;" , "&euro;" , "&trade;" , "\r", "\t", "\n" };
            string[] replaceArray = new[] { " ", " ", "", "and", "L", "E", "tm", "", "", "" };

            for (int i = 0; i < originalArray.Length; i++)
            {
                sResult = sResult.Replace(originalArray[i], replaceArray[i]);
            }

            return sResult.Trim();
        }

        /// <summary>
        /// Se scrie in caz de succes sau insucces inerogarea 
        /// </summary>
        private void SetResponse(string path, string text)
        {
            try
            {
                // Any existing file is removed first, so the file holds only this run's answer.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                System.IO.File.WriteAllText(path, text);
            }
            catch (Exception ex)
            {
                // A write failure is shown in a message box on the UI thread; the caller still
                // goes on to exit the process afterwards.
                this.Invoke(new MethodInvoker(() =>
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, "Preluare date tert extern!");
                }));
            }
        }
        /// <summary>
        /// Terminates the process at once, so an in-flight request is dropped and no response file
        /// is written.
        /// </summary>
        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Se distruge interfata si se iese complect din applicatia VIESValidation.exe
        /// daca avem o fereastra move, vor ramine procese in background
        /// </summary>
        private void ExitApplication()
        {
            // Environment.Exit ends every thread, the worker included, with code 0 whether the
            // check succeeded or not.
            Environment.Exit(0);
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out a borderless, topmost, centered window and hooks Shown, which is what starts
        /// the request thread.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.lbl_Tara = new System.Windows.Forms.Label();
            this.lbl_CodFiscal = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new System.Drawing.Point(39, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(172, 18);
            this.label1.TabIndex = 0;
            this.label1.Text = "Validare VIES pentru:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_Cancel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btn_Cancel.Location = new System.Drawing.Point(81, 69);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(82, 29);
            this.btn_Cancel.TabIndex = 1;
            this.btn_Cancel.Text = "Anuleaza";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            this.btn_Cancel.Click += new System.EventHandler(this.btn_Cancel_Click);
            // 
            // lbl_Tara
            // 
            this.lbl_Tara.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbl_Tara.Location = new System.Drawing.Point(39, 24);
            this.lbl_Tara.Name = "lbl_Tara";
            this.lbl_Tara.Size = new System.Drawing.Size(172, 18);
            this.lbl_Tara.TabIndex = 2;
            this.lbl_Tara.Text = "Tara: IE";
            this.lbl_Tara.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbl_CodFiscal
            // 
            this.lbl_CodFiscal.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbl_CodFiscal.Location = new System.Drawing.Point(39, 44);
            this.lbl_CodFiscal.Name = "lbl_CodFiscal";
            this.lbl_CodFiscal.Size = new System.Drawing.Size(172, 18);
            this.lbl_CodFiscal.TabIndex = 3;
            this.lbl_CodFiscal.Text = "Cod fiscal: ";
            this.lbl_CodFiscal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Form_CancelRequest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btn_Cancel;
            this.ClientSize = new System.Drawing.Size(247, 108);
            this.Controls.Add(this.lbl_CodFiscal);
            this.Controls.Add(this.lbl_Tara);
            this.Controls.Add(this.btn_Cancel);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form_CancelRequest";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form_CancelRequest";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Form_CancelRequest_Shown);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
