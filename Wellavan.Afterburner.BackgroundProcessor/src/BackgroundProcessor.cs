/*
 * Reads a serialized graph from a shared temporary file, runs the dot layout on it, and writes the
 * graph back to the same path. The exit code tells the caller what the file now holds: the
 * laid-out graph on success, or the serialized exception on failure.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Wellavan.Afterburner.Common;
using GraphVizNet;

namespace Wellavan.Afterburner.BackgroundProcessor
{    
    class BackgroundProcessor
    {
        static int Main(string[] args)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                VizGraph vizGraph;
                using (FileStream input = new FileStream(Utils.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))                
                    vizGraph = (VizGraph) formatter.Deserialize(input);
                File.Delete(Utils.TempFilePath);

                GraphEngine gv = new GraphEngine();   
                gv.DotLayout(vizGraph);

                using (FileStream output = new FileStream(Utils.TempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    formatter.Serialize(output, vizGraph);

                // Exit code 0 means the file holds the laid-out VizGraph.
                return 0;             
            }
            catch (Exception e)
            {
                // Any failure, including a missing or unreadable input file, replaces the file's
                // contents with the serialized exception and returns -1.
                using (FileStream output = new FileStream(Utils.TempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    formatter.Serialize(output, e);
                return -1; 
            }
        }
    }
}
