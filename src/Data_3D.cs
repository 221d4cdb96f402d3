/*
 * Buffers detector data frames while recording is on and writes them as one CDF file in the Temp
 * folder beside the application. RecordData empties the buffer and starts recording, Add keeps
 * frames only while recording, StopRecording halts it, and Save writes out the buffer.
 */
using FileInteraction;
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    internal class Data_3D
    {
        private List<ChromData> chromDatas;

        private bool Enable { get; set; }

        public const string name = "FLR3D(1)_RawData.cdf";
        private string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
        public Data_3D()
        {
            chromDatas = new List<ChromData>();
        }

        public void Add(FLRDataFrame dataFrame)
        {
            if (Enable)
            {
                ChromData chromData = new ChromData
                {
                    Time = dataFrame.Times,
                    MassData = dataFrame.Data.Select(x =>
                    {
                        // Each value becomes a point whose X and Y both hold that value cast to
                        // float.
                        return new System.Drawing.PointF((float)x, (float)x);
                    }).ToList()
                };
                chromDatas.Add(chromData);
            }
        }

        public void Save()
        {
            // The buffer is cleared only when the write succeeds. On failure the frames stay, so
            // the next Save writes them again with any added since.
            if (FileCDF.CreatCDFFile(System.IO.Path.Combine(dir, name), chromDatas))
            {
                chromDatas.Clear();
            }
            else
            {
                Log.Warn("FLR3D(1)_RawData.cdf保存失败!");
            }
        }

        public void StopRecording()
        {
            Enable = false;
        }

        public void RecordData()
        {
            chromDatas.Clear();
            Enable = true;
        }

    }
}
