/*
 * Runs the uploader form on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace StatisticUploader
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.Run(new StatisticUploader());
    }
  }
}
