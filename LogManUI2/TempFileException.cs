/*
 * Carries no data. Program's Main catches it and ends the run without any message.
 */
using System;

namespace LogManUI2
{
    public class TempFileException : Exception
    {
        public TempFileException()
        {
        }

    }
}
