/*
 * Parses raw POP3 server replies held as strings: the greeting timestamp, the STAT count and size,
 * multi-line list replies, and a full retrieved message into MailData. Each public method first
 * requires a "+OK" status and returns an empty string, -1 or null otherwise. GetMailMessage splits
 * the message with GetHeaders and GetBodies and reads fields through GetHeaderMember, which
 * unfolds continued lines and passes them to HeaderDecode. It then converts Date to UTC and either
 * cuts a multipart body into MailAttachment parts or, for a single part, hands Bodies to
 * BodyDecode.
 */
namespace RALNONO.Common.Net
{
    using RALNONO.Common.Net.Mail;
    using System;
    using System.Collections.Specialized;
    using System.IO;

    public abstract class Pop3MessageParser
    {
        /// <summary>
        /// Returns the first "&lt;...&gt;" span, brackets included: "+OK ready &lt;12.34&gt;" gives
        /// "&lt;12.34&gt;". With no "&lt;" the Substring call throws and the result is empty.
        /// </summary>
        public static string GetTimestamp(string message)
        {
            if (!message.StartsWith("+OK"))
            {
                return string.Empty;
            }
            try
            {
                int startIndex = message.IndexOf("<");
                int endIndex = message.IndexOf(">");
                return message.Substring(startIndex, endIndex - startIndex + 1);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// For a STAT reply such as "+OK 2 320" the number between the first two spaces is read,
        /// giving 2. With no space after it or a non-numeric value the result is -1.
        /// </summary>
        public static int GetMessageCount(string message)
        {
            if (!message.StartsWith("+OK"))
            {
                return -1;
            }
            try
            {
                return int.Parse(message.Substring(4, message.IndexOf(" ", 4) - 4));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads from the second space after the status up to the first CRLF. "+OK 2 320\r\n" has
        /// spaces at 3 and 5, so the text from 6 with length 9 - 5 - 1 = 3 gives 320. Without a
        /// CRLF the length is negative and -1 is returned.
        /// </summary>
        public static int GetTotalSize(string message)
        {
            if (!message.StartsWith("+OK"))
            {
                return -1;
            }
            try
            {
                int index = message.IndexOf(" ", 3);
                int startIndex = message.IndexOf(" ", index + 1);
                return int.Parse(message.Substring(startIndex + 1, message.IndexOf("\r\n") - startIndex - 1));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Skips the status line and maps each line, split at its first space, until a line that is
        /// only "."; "1 120" adds key "1" with value "120". A missing terminator, a line without a
        /// space or a repeated key throws inside, and the whole result becomes null.
        /// </summary>
        public static StringDictionary GetMessageList(string message)
        {
            if (!message.StartsWith("+OK"))
            {
                return null;
            }
            try
            {
                StringDictionary dictionary = new StringDictionary();
                StringReader reader = new StringReader(message);
                reader.ReadLine();
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line.Equals("."))
                    {
                        break;
                    }
                    int index = line.IndexOf(" ");
                    string key = line.Substring(0, index);
                    string value = line.Substring(index + 1, (line.Length - index) - 1);
                    dictionary.Add(key, value);
                }
                return dictionary;
            }
            catch
            {
                return null;
            }
        }

        public static MailData GetMailMessage(string message)
        {
            if (!message.StartsWith("+OK"))
            {
                return null;
            }
            MailData data = new MailData();
            data.Headers = GetHeaders(message);
            if (data.Headers != string.Empty)
            {
                data.From = GetHeaderMember(data.Headers, "From: ").Replace("\r\n", " ");
                data.To = GetHeaderMember(data.Headers, "To: ").Replace("\r\n", " ");
                data.Cc = GetHeaderMember(data.Headers, "Cc: ").Replace("\r\n", " ");
                data.Sender = GetHeaderMember(data.Headers, "Sender: ");
                data.ReplyTo = GetHeaderMember(data.Headers, "Reply-To: ");
                data.Subject = GetHeaderMember(data.Headers, "Subject: ").Replace("\r\n", string.Empty);
                data.MIMEVersion = GetHeaderMember(data.Headers, "MIME-Version: ");
                data.ContentType = GetHeaderMember(data.Headers, "Content-Type: ").Replace("\r\n", string.Empty);
                data.ContentDescription = GetHeaderMember(data.Headers, "Content-Description: ").Replace("\r\n", string.Empty);
                data.ContentDisposition = GetHeaderMember(data.Headers, "Content-Disposition: ").Replace("\r\n", string.Empty);
                data.ContentTransferEncoding = GetHeaderMember(data.Headers, "Content-Transfer-Encoding: ").Replace("\r\n", string.Empty);
                string date = GetHeaderMember(data.Headers, "Date: ").Trim();
                // The first "+" or "-" is taken as the zone. The time before it is parsed as if it
                // were UTC and the offset is applied with the opposite sign: "10:00:00 +0900"
                // gives 01:00 UTC, and "-0500" adds five hours. A zone that is not four digits, or
                // "0000", leaves the offset zero but still cuts the text. If parsing fails DateUtc
                // is not set.
                int zoneIndex = date.IndexOfAny(new char[] { '+', '-' });
                int hours = 0;
                int minutes = 0;
                TimeSpan offset = TimeSpan.Zero;
                if (zoneIndex != -1)
                {
                    // A zone comment after the offset, as in "+0900 (JST)", is not part of it.
                    string zone = date.Substring(zoneIndex + 1).Split(' ')[0];
                    if (((zone.Length == 4) && (zone != "0000")) && (int.TryParse(zone.Substring(0, 2), out hours) && int.TryParse(zone.Substring(2), out minutes)))
                    {
                        switch (date[zoneIndex])
                        {
                            case '+':
                                offset = new TimeSpan(-hours, -minutes, 0);
                                break;

                            case '-':
                                offset = new TimeSpan(hours, minutes, 0);
                                break;
                        }
                    }
                    date = date.Substring(0, zoneIndex).Trim();
                }
                DateTime time;
                if (DateTime.TryParse(date, out time))
                {
                    time = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond, DateTimeKind.Utc);
                    data.DateUtc = new DateTime?(time.Add(offset));
                }
            }
            data.Bodies = GetBodies(message);
            if (data.Bodies != string.Empty)
            {
                // "multipart/" anywhere in Content-Type chooses attachment splitting. A missing
                // Content-Type gives an empty string and the single-body branch.
                if (data.ContentType.IndexOf("multipart/") != -1)
                {
                    string contentType = data.ContentType;
                    // The boundary value ends at a closing quote when quoted, otherwise at a space
                    // or LF or at the end of the header: 'boundary="xyz"' gives the delimiter
                    // "--xyz".
                    int index = contentType.IndexOf("boundary=") + 9;
                    int startIndex = 0;
                    if (contentType[index] == '"')
                    {
                        index++;
                        if ((startIndex = contentType.IndexOf("\"", index)) == -1)
                        {
                            startIndex = contentType.Length;
                        }
                    }
                    else if ((startIndex = contentType.IndexOfAny(new char[] { ' ', '\n' }, index)) == -1)
                    {
                        startIndex = contentType.Length;
                    }
                    string boundary = "--" + contentType.Substring(index, startIndex - index).Trim();
                    index = data.Bodies.IndexOf(boundary, 0);
                    if (index != -1)
                    {
                        // Each pass skips the delimiter and the two characters after it, then
                        // takes the text up to the next delimiter as one part. The closing
                        // "--xyz--" is itself found as a delimiter, so the last part is kept, and
                        // the loop ends when no further delimiter follows.
                        while (true)
                        {
                            index += boundary.Length + 2;
                            if ((startIndex = data.Bodies.IndexOf(boundary, index)) == -1)
                            {
                                break;
                            }
                            string part = data.Bodies.Substring(index, startIndex - index);
                            index = startIndex;
                            MailAttachment attachment = new MailAttachment();
                            // A part that starts with a blank line or has none is kept whole as
                            // its Body, with no header fields.
                            if ((startIndex = part.IndexOf("\r\n\r\n")) > 0)
                            {
                                string partHeaders = part.Substring(0, startIndex);
                                attachment.ContentType = GetHeaderMember(partHeaders, "Content-Type: ").Replace("\r\n", string.Empty);
                                attachment.ContentDescription = GetHeaderMember(partHeaders, "Content-Description: ").Replace("\r\n", string.Empty);
                                attachment.ContentDisposition = GetHeaderMember(partHeaders, "Content-Disposition: ").Replace("\r\n", string.Empty);
                                attachment.ContentTransferEncoding = GetHeaderMember(partHeaders, "Content-Transfer-Encoding: ").Replace("\r\n", string.Empty);
                                // A part ends with the CRLF before the next boundary, not with the ".\r\n" that ends a whole message.
                                attachment.Body = part.Substring(startIndex + 4).TrimEnd('\r', '\n');
                            }
                            else
                            {
                                attachment.Body = part;
                            }
                            data.Attachments.Add(attachment);
                        }
                    }
                }
                else
                {
                    // GetBodies has already cut the ".\r\n" that ends the message.
                    data.Body = data.Bodies;
                    BodyDecode(data);
                }
            }
            return data;
        }

        public Pop3MessageParser()
        {
        }

        /// <summary>
        /// Only base64 bodies with a charset in Content-Type are decoded; any other transfer
        /// encoding, or no charset, leaves Bodies as received. For example, 'text/plain;
        /// charset="utf-8"; format=flowed' gives utf-8. Invalid base64 or an unknown charset name
        /// throws out of GetMailMessage.
        /// </summary>
        private static void BodyDecode(MailData mail)
        {
            if (mail.ContentTransferEncoding != "")
            {
                string encodingType = mail.ContentTransferEncoding.ToUpper();
                string contentType = mail.ContentType;
                int index = contentType.IndexOf("charset=");
                if (index != -1)
                {
                    index += "charset=".Length;
                    // The value ends at the next parameter and may be quoted.
                    contentType = contentType.Substring(index, contentType.Length - index).Split(';')[0].Trim().Trim('"');
                    if (encodingType == "BASE64")
                    {
                        string bodies = mail.Bodies;
                        byte[] bytes = Convert.FromBase64String(bodies);
                        System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(contentType);
                        // Replacing the whole string with the decoded text leaves Bodies equal to
                        // the decoded text.
                        mail.Bodies = mail.Bodies.Replace(mail.Bodies, encoding.GetString(bytes));
                    }
                }
            }
        }

        /// <summary>
        /// Takes everything after the first blank line except the last three characters, the
        /// ".\r\n" of the terminator: "+OK\r\nA: 1\r\n\r\nhi\r\n.\r\n" gives "hi\r\n". Empty when
        /// there is no blank line or nothing lies beyond it.
        /// </summary>
        private static string GetBodies(string message)
        {
            int index = message.IndexOf("\r\n\r\n");
            if (index != -1)
            {
                index += 4;
                int length = (message.Length - 3) - index;
                if (length > 0)
                {
                    return message.Substring(index, length);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The value is the text after the name, plus continuation lines that start with a space or
        /// tab, up to a blank line. CRLFs inside are kept while the whitespace after them is
        /// removed, so "To: a,\r\n b\r\n" gives "a,\r\nb" before encoded words are decoded. The
        /// name must include its ": " since its length is skipped. A missing header gives an empty
        /// string.
        /// </summary>
        private static string GetHeaderMember(string headers, string member)
        {
            string lowerHeaders = headers.ToLower();
            string lowerMember = member.ToLower();
            // A header name counts at the start of a line only, so "X-Original-To: " is not "To: ".
            int index = ("\n" + lowerHeaders).IndexOf("\n" + lowerMember);
            // Prefixing "\n" to both strings shifts them alike, so the match position is already
            // the name's start in headers.
            if (index != -1)
            {
                int lineEnd = lowerHeaders.IndexOf("\r\n", index);
                // A part's headers have no CRLF after their last line.
                if (lineEnd == -1)
                {
                    lineEnd = headers.Length;
                }
                if (lineEnd > index)
                {
                    int nextLine = lineEnd + 2;
                    while ((nextLine < headers.Length) && (" \t".IndexOf(headers.Substring(nextLine, 1)) > -1))
                    {
                        if ((lineEnd = headers.IndexOf("\r\n", nextLine)) == -1)
                        {
                            lineEnd = headers.Length;
                            break;
                        }
                        if (lineEnd == nextLine)
                        {
                            break;
                        }
                        nextLine = lineEnd + 2;
                    }
                    index += member.Length;
                    string headerMember = headers.Substring(index, lineEnd - index);
                    int startIndex = 0;
                    while ((startIndex = headerMember.IndexOf("\r\n", startIndex)) != -1)
                    {
                        startIndex += 2;
                        while (" \t".IndexOf(headerMember.Substring(startIndex, 1)) > -1)
                        {
                            headerMember = headerMember.Remove(startIndex, 1);
                        }
                    }
                    return HeaderDecode(headerMember);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the lines after the status line up to and including the CRLF that ends the last
        /// header: "+OK\r\nA: 1\r\n\r\nhi" gives "A: 1\r\n". Empty when no blank line follows the
        /// status line or it follows at once.
        /// </summary>
        private static string GetHeaders(string message)
        {
            int startIndex;
            int endIndex;
            if (((startIndex = message.IndexOf("\r\n")) != -1) && ((endIndex = message.IndexOf("\r\n\r\n")) > startIndex))
            {
                startIndex += 2;
                return message.Substring(startIndex, (endIndex + 2) - startIndex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Decodes encoded words of the form "=?charset?B?text?=" from the left, replacing every
        /// identical copy of each, with the charset passed to Encoding.GetEncoding. At the first
        /// word with another encoding, such as Q, it returns that word and everything after it
        /// unchanged. An unknown charset or bad base64 throws.
        /// </summary>
        private static string HeaderDecode(string headerMember)
        {
            int index;
            while ((index = headerMember.IndexOf("=?")) != -1)
            {
                int endIndex = headerMember.IndexOf("?=", index + 2) + 2;
                // An opener without its closing "?=" is left as it is.
                if (endIndex == 1)
                {
                    return headerMember;
                }
                string oldValue = headerMember.Substring(index, endIndex - index);
                index += 2;
                int startIndex = headerMember.IndexOf("?", index) + 1;
                int textIndex = headerMember.IndexOf("?", startIndex);
                string name = headerMember.Substring(index, (startIndex - index) - 1).ToLower();
                string encodingType = headerMember.Substring(startIndex, textIndex - startIndex).ToUpper();
                if (encodingType == "B")
                {
                    // endIndex points past "?=", so endIndex - textIndex - 3 leaves just the text
                    // between "?" and "?=".
                    string text = headerMember.Substring(textIndex + 1, (endIndex - textIndex) - 3);
                    byte[] bytes = Convert.FromBase64String(text);
                    System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(name);
                    headerMember = headerMember.Replace(oldValue, encoding.GetString(bytes));
                    continue;
                }
                return headerMember;
            }
            return headerMember;
        }
    }
}
