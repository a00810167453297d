using System;
using System.IO;
using MCSharp;
using System.Collections;

partial class GracefulGraph
{
    public static void Main(string[] args)
    {
        // Session setup may fail; then no search runs.
        if (!Session.Init(args))
        {
            return;
        }
        Main_MCSharp_Wrapper(args);
        Session.FinalizeIt();
    }

    private static void Main_MCSharp_Wrapper(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("\nUsage: GracefulGraph <file-name>");
            return;
        }
        int g, f;
        bool all_even;
        string filename = args[0];
        int[,] G = null;
        int[,] V_matrix = null;
        int[] vertex_degrees = null;
        int n = 0;
        int e = 0;
        ArrayList vertices = null;
        ArrayList edges_names = null;
        readFile(filename, ref n, ref e, ref G, ref V_matrix, ref vertices, ref edges_names, ref vertex_degrees);

        //*parity condition: with e = 1 or 2 (mod 4) some vertex must have an odd degree*
        if (e % 4 == 1 || e % 4 == 2)
        {
            g = 0;
            all_even = true;
            while (all_even && g < n)
            {
                if (vertex_degrees[g] % 2 == 0)
                {
                    g++;
                }
                else
                {
                    all_even = false;
                }
            }
            if (all_even)
            {
                Console.WriteLine("The given graph has no a graceful labeling due to parity condition ...");
                return;
            }
        }

        //*initial state: no vertex and no edge labeled*
        int[] VL = new int[n];
        for (g = 0; g < n; g++)
        {
            VL[g] = -1;
        }
        int[] EL = new int[e];
        for (g = 0; g < e; g++)
        {
            EL[g] = 0;
        }
        // Index 0 is never an edge label; labels run from 1 to e, so the array has e + 1 cells.
        int[] elabels = new int[e + 1];
        for (g = 0; g < e + 1; g++)
        {
            elabels[g] = -1;
        }

        DateTime start = DateTime.Now;
        int index_v = 0;
        bool found = false;
        int[] result = null;
        GracefulGraph graph = new GracefulGraph();
        //*try the label 0 on every vertex*
        while (!found && index_v < n)
        {
            // Only one vertex holds the label 0 at a time; the one tried in the last round is
            // cleared.
            if (index_v != 0)
            {
                VL[index_v - 1] = -1;
            }
            VL[index_v] = 0;
            // Starts at label e, the top edge label, with the 0-labeled vertex as the place to
            // begin.
            // The search runs on an object of its own, so that only its result and its stop
            // reach the channels that Main reads; its children report to that object.
            (new GracefulGraph()).Search(e, index_v, VL, EL, elabels, G, V_matrix, n, e, graph.sendResult, graph.sendStop);
            result = (int[]) graph.getResult.Get(new object[] { });
            if (result[0] == -1)
            {
                index_v++;
            }
            else
            {
                found = true;
            }
        }
        // Lets every search thread go on to the stop handshake once the result is in.
        contin = false;
        // The root thread sends its stop only after its whole subtree has sent theirs, so this
        // waits for all threads.
        graph.getStop.Get(new object[] { });
        DateTime end = DateTime.Now;

        if (found)
        {
            string[] sorted_vertices = new string[n];
            for (g = 0; g < n; g++)
            {
                sorted_vertices[g] = (string) vertices[g];
            }
            Array.Sort<string>(sorted_vertices);
            Console.WriteLine("The given graph has the following graceful labeling:");
            for (g = 0; g < n; g++)
            {
                f = 0;
                // Vertex names are printed in sorted order, each paired with its label from the
                // original order.
                while (!vertices[f].Equals(sorted_vertices[g]))
                {
                    f++;
                }
                Console.WriteLine(vertices[f] + " : " + result[f]);
            }
            Console.WriteLine();

            //*recover the edge of every edge label*
            for (g = 0; g < n; g++)
            {
                int label_g = result[g];
                for (f = 0; f < G[g, 0]; f++)
                {
                    int label_adj = result[V_matrix[g, f + 1]];
                    int w = label_g - label_adj;
                    if (w < 0)
                    {
                        w = -w;
                    }
                    elabels[w] = G[g, f + 1];
                }
            }
            for (g = 1; g < e + 1; g++)
            {
                Console.WriteLine(edges_names[elabels[g]] + " : " + g);
            }
        }
        else
        {
            Console.WriteLine("The given graph has no a graceful labeling ...");
        }
        Console.WriteLine("Elapsed time : " + (end - start).TotalSeconds + " secs.");
    }

    public static void readFile(string filename, ref int n, ref int e, ref int[,] G, ref int[,] V_matrix,
                                  ref ArrayList vertices, ref ArrayList edges_names, ref int[] vertex_degrees)
    {
        int g, f, v, aux;
        string queryL;
        bool same1;
        string[] aux1 = new string[2];
        int[] aux2 = new int[2];
        FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read);
        StreamReader leer = new StreamReader(file);

        //*read the edge names*
        edges_names = new ArrayList();
        queryL = leer.ReadLine();
        // Edge names are read up to the first line shorter than four characters or the end of the
        // file.
        while (queryL != null && queryL.Length >= 4)
        {
            edges_names.Add(queryL);
            queryL = leer.ReadLine();
        }
        e = edges_names.Count; //the number of edges in the graph
        Console.WriteLine("e=" + e);


        //count the number of vertices
        vertices = new ArrayList();
        //*separate symbols in each edge name*
        for (g = 0; g < e; g++)
        {
            queryL = (string) edges_names[g];
            // Each name is two vertex symbols of two characters each; "abcd" joins vertex "ab" to
            // vertex "cd".
            aux1[0] = queryL.Substring(0, 2);
            aux1[1] = queryL.Substring(2, 2);

            //*for e symbols in the edge name*
            for (v = 0; v < 2; v++)
            {
                same1 = false;
                f = 0;
                //*scan the list of vertices for the symbols e[v]*
                while (!same1 && f < vertices.Count)
                {
                    if (aux1[v].Equals((string) vertices[f]))
                    {
                        same1 = true;
                    } //*the symbol e[v] is already in the list of vertices*
                    else
                    {
                        f++;
                    }
                }
                if (!same1)
                {
                    vertices.Add(aux1[v]); //*a new symbol
                }
            }
        }
        n = vertices.Count; //the number of vertices
        Console.WriteLine("n=" + n);

        //For every vertex there is a positive degree
        vertex_degrees = new int[n];
        for (g = 0; g < n; g++)
        {
            vertex_degrees[g] = 0;
        }


        //Initialize G
        G = new int[n, e + 1];
        // Row v of G lists vertex v's edge indexes and the same row of V_matrix the matching
        // neighbors, both from column 1 with the count in column 0.
        V_matrix = new int[n, e + 1];
        for (v = 0; v < n; v++)
        {
            for (g = 0; g < e + 1; g++)
            {
                G[v, g] = 0;
                V_matrix[v, g] = 0;
            }
        }

        //*create graph*
        //*for each edge name*
        for (g = 0; g < e; g++)
        {
            queryL = (string) edges_names[g];
            aux1[0] = queryL.Substring(0, 2);
            aux1[1] = queryL.Substring(2, 2);

            //*find the vertices for edge g*
            for (v = 0; v < 2; v++)
            {
                f = 0;
                while (!aux1[v].Equals((string) vertices[f]))
                {
                    f++;
                } //*find in the list of vertices the symbol e[v]*
                aux2[v] = f; //the vertex with index f for edge g
            }

            //*sort the vertices indexes increasingly
            if (aux2[1] < aux2[0])
            {
                aux = aux2[0];
                aux2[0] = aux2[1];
                aux2[1] = aux;
            }
            //*introduce the edge in graph*
            for (v = 0; v < 2; v++) //*for the two extremes of the edge g*
            {
                // The edge index goes into the next free column, after which the count in column 0
                // goes up.
                G[aux2[v], (G[aux2[v], 0] + 1)] = g; //*reference to edge g for vertex aux2[v]*/
                G[aux2[v], 0]++;
                V_matrix[aux2[v], (V_matrix[aux2[v], 0] + 1)] = aux2[1 - v]; //*the other edge, either be aux2[0] or aux2[1]*/
                V_matrix[aux2[v], 0]++;
                vertex_degrees[aux2[v]]++;
            }
        } //*end_for g*/
    }
}
