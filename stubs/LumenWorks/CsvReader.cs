// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), written from
// its one caller, THTextManager.AddCSVFile. No registry here serves it. A small forward-only
// parser: the first record can be the header row; fields are split at the delimiter; a field that
// starts with the quote character runs to the closing quote and may hold delimiters and line
// breaks, the escape character followed by a quote giving a literal quote (with escape == quote,
// a doubled quote); a line starting with the comment character and an empty line are skipped.
// Values are never trimmed. A record with a different number of fields than the first one throws.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    public enum ValueTrimmingOptions
    {
        None,
    }

    public class CsvReader : IDisposable
    {
        private TextReader mReader;
        private bool mHasHeaders;
        private char mDelimiter;
        private char mQuote;
        private char mEscape;
        private char mComment;

        private string[] mHeaders;
        private string[] mFirstRecord;
        private List<string> mFields = new List<string>();
        private int mFieldCount = -1;
        private long mLineNumber = 1;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter, char quote, char escape, char comment, ValueTrimmingOptions trimmingOptions)
        {
            mReader = reader;
            mHasHeaders = hasHeaders;
            mDelimiter = delimiter;
            mQuote = quote;
            mEscape = escape;
            mComment = comment;
        }

        /// <summary>
        /// The number of fields of the first record (the header row if there is one).
        /// </summary>
        public int FieldCount
        {
            get
            {
                ReadFirstRecord();
                return mFieldCount;
            }
        }

        public string[] GetFieldHeaders()
        {
            ReadFirstRecord();
            return mHeaders == null ? new string[0] : (string[])mHeaders.Clone();
        }

        /// <summary>
        /// Moves to the next data record; false at the end of the input.
        /// </summary>
        public bool ReadNextRecord()
        {
            if (mFieldCount < 0)
            {
                ReadFirstRecord();
                if (!mHasHeaders && mFirstRecord != null)
                {
                    // Without headers the first record is already the first data record.
                    mFirstRecord = null;
                    return true;
                }
            }
            if (!ReadRecord())
            {
                mFields.Clear();
                return false;
            }
            if (mFields.Count != mFieldCount)
            {
                throw new InvalidDataException("CSV record ending on line " + mLineNumber + " has " + mFields.Count + " fields, expected " + mFieldCount + ".");
            }
            return true;
        }

        public string this[int field]
        {
            get
            {
                if (field < 0 || field >= mFields.Count)
                {
                    throw new ArgumentOutOfRangeException("field");
                }
                return mFields[field];
            }
        }

        public void Dispose()
        {
            mReader = null;
            mFields.Clear();
        }

        private void ReadFirstRecord()
        {
            if (mFieldCount >= 0)
            {
                return;
            }
            if (!ReadRecord())
            {
                mFieldCount = 0;
                return;
            }
            mFieldCount = mFields.Count;
            mFirstRecord = mFields.ToArray();
            if (mHasHeaders)
            {
                mHeaders = mFirstRecord;
                mFields.Clear();
            }
        }

        /// <summary>
        /// Reads one record into mFields, skipping comment and empty lines before it.
        /// </summary>
        private bool ReadRecord()
        {
            mFields.Clear();
            while (true)
            {
                int first = mReader.Peek();
                if (first < 0)
                {
                    return false;
                }
                if (first == mComment || first == '\r' || first == '\n')
                {
                    SkipLine();
                    continue;
                }
                break;
            }

            StringBuilder field = new StringBuilder();
            while (true)
            {
                field.Clear();
                int c = mReader.Peek();
                if (c == mQuote)
                {
                    mReader.Read();
                    ReadQuoted(field);
                }
                // Unquoted text, or what follows a closing quote, runs to the delimiter or the
                // end of the line.
                while (true)
                {
                    c = mReader.Peek();
                    if (c < 0 || c == mDelimiter || c == '\r' || c == '\n')
                    {
                        break;
                    }
                    field.Append((char)mReader.Read());
                }
                mFields.Add(field.ToString());
                if (c == mDelimiter)
                {
                    mReader.Read();
                    continue;
                }
                SkipLineBreak();
                return true;
            }
        }

        private void ReadQuoted(StringBuilder field)
        {
            while (true)
            {
                int c = mReader.Read();
                if (c < 0)
                {
                    throw new InvalidDataException("CSV quoted field not closed before the end of the input (line " + mLineNumber + ").");
                }
                if (c == mEscape && mReader.Peek() == mQuote)
                {
                    field.Append((char)mReader.Read());
                    continue;
                }
                if (c == mQuote)
                {
                    return;
                }
                if (c == '\n')
                {
                    mLineNumber++;
                }
                field.Append((char)c);
            }
        }

        private void SkipLine()
        {
            int c;
            do
            {
                c = mReader.Peek();
                if (c == '\r' || c == '\n')
                {
                    break;
                }
                mReader.Read();
            }
            while (c >= 0);
            SkipLineBreak();
        }

        private void SkipLineBreak()
        {
            int c = mReader.Peek();
            if (c == '\r')
            {
                mReader.Read();
                c = mReader.Peek();
            }
            if (c == '\n')
            {
                mReader.Read();
            }
            mLineNumber++;
        }
    }
}
