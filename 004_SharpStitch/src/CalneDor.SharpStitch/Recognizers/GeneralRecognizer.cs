#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Drawing2D;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using System.Drawing;
using System.Drawing.Imaging;
using CalneDor.SharpStitch;
using Point = CalneDor.SharpStitch.Point;

#endregion

/// <summary>
/// Implements a recognizer that is source of such data as keypoints descriptors, keypoints' nearest
/// neighbor data and mosaic graph's nodes and edges.
/// </summary>
internal sealed class GeneralRecognizer : Recognizer
{
    
	/// <summary>
	/// Initializes a new instance of the <see cref="GeneralRecognizer"/> class
	/// with the specified transform type, nodes and keypoints.
	/// </summary>
	public GeneralRecognizer(TransformType transformType,  ReadOnlyCollection<GraphNode> nodes,  ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints)
		: base(transformType, nodes, keypoints)
	{


	}        
    
    

    /// <summary>
    /// Runs the recognizer.
    /// </summary>
    protected override void Run()
    {
		// Every return path below sets Edges, to an empty dictionary on cancellation or when
		// nothing matches.
		Checks.CheckNotNull(this.EventArgs, "this.EventArgs");
        Checks.CheckType(EventArgs.Data, typeof(GeneralRecognizerData), "this.EventArgs.Data");
        var generalData = EventArgs.Data as GeneralRecognizerData;

        #region Building Nearest Neighbor Search Structure

        // collecting all keypoints together
        List<Keypoint> allKeypoints = new List<Keypoint>();
        // A keypoint's position in this list is the global index that the first search structure's
        // NearNeighbor.Index refers to.
        foreach (ReadOnlyCollection<Keypoint> kp in this.Keypoints.Values)
            allKeypoints.AddRange(kp);

        // creating a nearest-neighbors search structure
        NnSearch nns = CreateNnSearch(generalData.NnSearchType,
            generalData.NnSearchData, allKeypoints);


        Dictionary<int, NearNeighbor[]> possibleMatches =
            new Dictionary<int, NearNeighbor[]>();

        // One extra because a keypoint finds itself, and same-image hits are dropped below. The
        // count is capped at the keypoint total. A limit of 4 with 1000 keypoints asks for 5.
        int nearestNeighborCount = Math.Min(generalData.FeatureMatchingLimit + 1,
            allKeypoints.Count);
        List<NearNeighbor> currentNearNeighbors = new List<NearNeighbor>(
            generalData.FeatureMatchingLimit);

        // Progress runs 0–1000: the first search fills 0–200, pair matching 200–900, and transform
        // estimation 900–1000.
        EventArgs.Covered = 0;
        EventArgs.Total = 1000;

        int covered = 0;
        int total = allKeypoints.Count;
        // Checks progress and cancellation once per tenth of the keypoints. Max avoids a modulo by
        // zero below 10 keypoints; 1000 keypoints gives every 100th.
        int divisor = Math.Max(total / 10, 1);

        // for multiple images calling SetProgress too frequently may cause some slowdown
        // so we will invoke it no more than 10 times per Build call
        PerformShowProgress();


        // for every keypoint from keypoints collection
        for (int a = 0; a < allKeypoints.Count; a++)
        {
            Keypoint kpA = allKeypoints[a];

            // clearing near-neighbor-found keypoints collection
            currentNearNeighbors.Clear();

            // calling nearest-neighbors search method
            foreach (NearNeighbor nn in
                nns.Search(kpA.Descriptor, nearestNeighborCount))
            {
                // getting found keypoint's index
                int i = nn.Index;

                // getting found keypoint by index
                Keypoint kpB = allKeypoints[i];

                // skipping keypoints that belong to the same image as the keypoint we search
                // neighbors to
                if (kpA.IndexNode == kpB.IndexNode)
                    continue;

                currentNearNeighbors.Add(nn);
            }

            // Keypoints with fewer than two cross-image neighbours are ignored.
            if (currentNearNeighbors.Count >= 2)
            {
                possibleMatches.Add(a, currentNearNeighbors.ToArray());
            }

            covered++;

            if (covered % divisor == 0)
            {
                if (CheckStop())
                {
                    // if cancel flag is up, interupt the recognition and return
                    Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
                    return;
                }
                else
                {
                    // The long avoids overflow of covered × 200. For example, 500 of 1000 gives
                    // 100.
                    EventArgs.Covered = covered * 200L / total;
                    PerformShowProgress();
                }
            }
        }

        // if no matches were found, return
        if (possibleMatches.Count == 0)
        {
            // loading empty recognition results
            Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
            return;
        }

        // if debug level is corresponding, saving as image all keypoints with connections between them
		if(DebugUtils.DebugLevel == DebugLevel.Normal)
            DebugDrawProgress(Nodes, allKeypoints, possibleMatches);
        

        #endregion

        
        if (possibleMatches.Count == 0)
        {
            // loading empty recognition results
            Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
            return;
        }

        #region Selecting Strongest Connections


        // defining a matrix of possible connections between nodes
        // narrowing possible pairs to no more than ImageMatchingLimit images
        int[,] weak = new int[Nodes.Count, Nodes.Count];
        // A pair is packed from its smaller and larger index, so (a, b) and (b, a) give one key.
        // Indices must fit a ushort.
        HashSet<uint> selectedPairs = new HashSet<uint>();

        foreach (KeyValuePair<int, NearNeighbor[]> item in possibleMatches)
        {
            // getting keypoint's index
            int i = item.Key;
            // getting keypoint by keypoints' index
            int indexNodeA = allKeypoints[i].IndexNode;
            // getting found keypoints' indices
            NearNeighbor[] neighbors = item.Value;

            for (int j = 0; j < neighbors.Length; j++)
            {
                NearNeighbor nn = neighbors[j];
                int indexB = nn.Index;
                int indexNodeB = allKeypoints[indexB].IndexNode;

                // Both cells are counted, so weak stays symmetric. A match seen from both
                // keypoints counts twice.
                weak[indexNodeA, indexNodeB]++;
                weak[indexNodeB, indexNodeA]++;
            }
        }

        // Priority is the negated shared-neighbour count, and the queue capacity is
        // ImageMatchingLimit.
        PriorityQueue<int, KeyValuePair<ushort, ushort>> queuePairs =
            new PriorityQueue<int, KeyValuePair<ushort, ushort>>(generalData.ImageMatchingLimit);

        // formulating possible pairs inside mosaic
        for (ushort a = 0; a < Nodes.Count; a++)
        {
            queuePairs.Clear();
            for (ushort b = 0; b < Nodes.Count; b++)
            {
                if (a == b)
                    continue;

                queuePairs.Enqueue(-weak[a, b], new KeyValuePair<ushort, ushort>(a, b));
            }

            foreach (KeyValuePair<ushort, ushort> item in queuePairs)
            {
                // Ordering min/max makes both orientations collapse into one set entry.
                ushort pick = Math.Min(item.Key, item.Value);
                ushort pair = Math.Max(item.Key, item.Value);
                uint selected = Mosaic.CombineIndices(pick, pair);

                selectedPairs.Add(selected);
            }
        }


        #endregion

		#region Searching KNN For Pairs

        

        Dictionary<uint, Dictionary<int, NearNeighbor[]>> fineMatches =
            new Dictionary<uint, Dictionary<int, NearNeighbor[]>>();
        List<NearNeighbor[]> imageNns = new List<NearNeighbor[]>();
        Dictionary<int, NnSearch> nnsHistory = new Dictionary<int, NnSearch>(Nodes.Count);

        EventArgs.Covered = 200;
        EventArgs.Total = 1000;
        covered = 0;
        // With no pairs the loop never runs, so the division at the progress update never sees
        // zero.
        total = selectedPairs.Count;

        // searching 2 nearest neighbors for every keypoint of each selected pairs
        foreach (uint selected in selectedPairs)
        {
            ushort first, second;
            Mosaic.SplitIndices(selected, out first, out second);

            // first is the smaller node index. Targets with fewer than three keypoints are
            // skipped.
            ReadOnlyCollection<Keypoint> kpSource = this.Keypoints[first];
            ReadOnlyCollection<Keypoint> kpTarget = this.Keypoints[second];

            // if there was not enough keypoints, just goto next pair
            if (kpTarget.Count <= 2)
                continue;

            // getting search structure from history (almost every image is used for matching more than once)
            if (!nnsHistory.TryGetValue(second, out nns))
            {
                // building search structure for target image and adding it to the history
                nns = CreateNnSearch(generalData.NnSearchType,
                    generalData.NnSearchData, kpTarget);
                // The cache is keyed by the target node only, so each target image gets one search
                // structure. nns no longer refers to the global structure after this.
                nnsHistory.Add(second, nns);
            }

            Dictionary<int, NearNeighbor[]> fine = new Dictionary<int, NearNeighbor[]>(kpSource.Count);

            // for every keypoint of source image trying to find 2 nearest neighbors of target image
            for (int i = 0; i < kpSource.Count; i++)
            {
                // Searches one way only: source keypoints against target keypoints. Index is
                // therefore a position in kpTarget.
                NearNeighbor[] best = nns.Search(kpSource[i].Descriptor, 2);

                // if exactly 2 neighbors were found
                if (best.Length == 2)
                    // adding them to fine near matches table
                    fine.Add(i, best);
            }

            if (fine.Count > 0)
            {
                fineMatches.Add(selected, fine);
                // The filter below is built from the neighbour pairs of all image pairs together.
                imageNns.AddRange(fine.Values);
            }

            if (CheckStop())
            {
                Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
                return;
            }

            covered++;

            // Integer division; each finished pair adds its share of 700.
            EventArgs.Covered = 200 + covered * 700 / total;
            PerformShowProgress();
        }


        #endregion

        if (fineMatches.Count == 0)
        {
            // loading empty recognition results
            Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
            return;
        }

        // creating correspondences classification filter using :nearest neighbors found
        Dictionary<uint, List<Correspondence>> correspondences =
            new Dictionary<uint, List<Correspondence>>(fineMatches.Count);

        if (generalData.FilterCorrespondences)
        {
            // FilterCorrespondences returns nothing, so any effect it has is on the dictionaries
            // passed in, which the next loop reads.
            CorrespondenceFilter filter = new CorrespondenceFilter(imageNns);
            filter.Data = generalData.CorrespondenceFilterData;

            foreach (Dictionary<int, NearNeighbor[]> nn in fineMatches.Values)
            {
                filter.FilterCorrespondences(nn);
            }
        }

        foreach (KeyValuePair<uint, Dictionary<int, NearNeighbor[]>> single in fineMatches)
        {
            uint pair = single.Key;
            Dictionary<int, NearNeighbor[]> singleSet = single.Value;
            List<Correspondence> singleClassifiedList =
                new List<Correspondence>(singleSet.Count);

            foreach (KeyValuePair<int, NearNeighbor[]> fine in singleSet)
            {
                int indexA = fine.Key;
                // Only the nearest neighbour becomes the correspondence. The source index is into
                // Keypoints[first] and the target index into Keypoints[second].
                int indexB = fine.Value[0].Index;

                singleClassifiedList.Add(new Correspondence(indexA, indexB));
            }

            correspondences.Add(pair, singleClassifiedList);
        }

        #region Estimating Transforms

        Dictionary<int, Dictionary<int, GraphEdge>> allEdges = new Dictionary<int, Dictionary<int, GraphEdge>>();

        EventArgs.Covered = 900;
        EventArgs.Total = 1000;
        covered = 0;
        total = correspondences.Count;

        foreach (KeyValuePair<uint, List<Correspondence>> mutual in correspondences)
        {
            // restoring node indices from pack
            uint pair = mutual.Key;
            List<Correspondence> correspondence = mutual.Value;

            ushort first, second;
            Mosaic.SplitIndices(pair, out first, out second);

            Transform transform;
            ReadOnlyCollection<Correspondence> correspondenceFiltered;
            // Only pairs with an estimated transform become edges. They are stored under the
            // smaller index only, and since pairs are unique, Add never meets a duplicate key.
            bool success = EstimateTransform(first, second, correspondence, out transform, out correspondenceFiltered);
            if (success)
            {
                GraphEdge edge = new GraphEdge(first, second, correspondenceFiltered, transform);

                Dictionary<int, GraphEdge> edges;
                if (allEdges.TryGetValue(first, out edges))
                {
                    edges.Add(second, edge);
                }
                else
                {
                    edges = new Dictionary<int, GraphEdge>();
                    edges.Add(second, edge);
                    allEdges.Add(first, edges);
                }
            }
            else
            {
                // A null transform reaches the filtered debug drawing for failed pairs.
                transform = null;
            }

            // debug: saving keypoints correspondences
            if (DebugUtils.DebugLevel == DebugLevel.Normal)
            {
                DebugDrawCorrespondences(Nodes[first], Nodes[second],
                    Keypoints[first], Keypoints[second], correspondence,
                    "_nc_raw", null);

                DebugDrawCorrespondences(Nodes[first], Nodes[second],
                    Keypoints[first], Keypoints[second], correspondenceFiltered,
                    "_nc_filtered", transform);
            }

            if (CheckStop())
            {
                // loading empty recognition results
                Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
                return;
            }

            covered++;

            // Integer division over the pairs left after matching.
            EventArgs.Covered = 900 + covered * 100 / total;
            PerformShowProgress();
        }

        // if generic visualization needed, saving matches as found
        if (DebugUtils.DebugLevel >= DebugLevel.Normal)
        {
            DebugDrawEdges(this.Nodes, this.Keypoints, allEdges);
        }

        #endregion


        // wrapping edges of every node as ReadOnlyDictionary
        Dictionary<int, ReadOnlyDictionary<int, GraphEdge>> roAllEdges =
            new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>();

        foreach (KeyValuePair<int, Dictionary<int, GraphEdge>> item in allEdges)
        {
            // Wraps each inner dictionary as read-only for Edges.
            roAllEdges.Add(item.Key, new ReadOnlyDictionary<int, GraphEdge>(item.Value));
        }

        Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>(roAllEdges);
    }

    /// <summary>
    /// Writes one "_matching_{j}.png" per node, clearing and reusing a single bitmap.
    /// </summary>
    private static void DebugDrawProgress(ReadOnlyCollection<GraphNode> nodes, IList<Keypoint> keypoints,
        IDictionary<int, NearNeighbor[]> possibleMatches)
    {
        double scalling = ((SharpStitchDebugInfo)DebugUtils.DebugInfo).ImageScaling;
        
        Dictionary<int, Transform> nodeTransforms = new Dictionary<int, Transform>();

        // constructing inverse transformation for nodes
        foreach (GraphNode node in nodes)
            nodeTransforms.Add(node.Index, node.TransformImageCanvas.GetInverse());

        GridLayout drawInfo = new GridLayout(nodes, scalling);
        Bitmap bitmap = new Bitmap(drawInfo.TotalWidth, drawInfo.TotalHeight, PixelFormat.Format32bppArgb);
        Graphics graph = Graphics.FromImage(bitmap);
        graph.SmoothingMode = SmoothingMode.HighQuality;
        // The low alpha lets overlapping lines build up brighter.
        Pen blue = new Pen(Color.FromArgb(0x40, Color.Blue));

        for (int j = 0; j < nodes.Count; j++)
        {
            graph.Clear(Color.Black);
            drawInfo.Render(graph);

            // for each matched keypoint 
            foreach (KeyValuePair<int, NearNeighbor[]> item in possibleMatches)
            {
                // getting its index
                int i = item.Key;

                // getting found nearest neighbors
                NearNeighbor[] nns = item.Value;

                // getting keypoint using its index
                Keypoint kpOriginAuth = keypoints[i];
                // choosing such keypoints only those whose node's index equals an index
                // of current origin image
                if (kpOriginAuth.IndexNode != j)
                    continue;

                // getting node by index
                GraphNode nodeOriginAuth = nodes[j];

                foreach (NearNeighbor nn in nns)
                {
                    // getting found keypointd's index
                    int indexNn = nn.Index;

                    // getting keypoint by index
                    Keypoint kpNnAuth = keypoints[indexNn];
                    int indexNodeNn = kpNnAuth.IndexNode;

                    // getting key objects' (keypoints, nodes) relative location
                    GraphNode nodeNnAuth = nodes[indexNodeNn];
                    // The keypoint is mapped through the inverse image-to-canvas transform, then
                    // scaled and offset by its cell origin.
                    Point locationOriginAuth = nodeTransforms[nodeOriginAuth.Index].TransformPoint(kpOriginAuth.Location);
                    Point locationInstAuth = nodeTransforms[nodeNnAuth.Index].TransformPoint(kpNnAuth.Location);

                    locationOriginAuth = new Point(locationOriginAuth.X * scalling, locationOriginAuth.Y * scalling, 1.0);
                    locationInstAuth = new Point(locationInstAuth.X * scalling, locationInstAuth.Y * scalling, 1.0);
                    // transforming from mosaic coordinates to bitmap coordinates
                    int originAuthBitmapX, originAuthBitmapY,
                        instAuthBitmapX, instAuthBitmapY;
                    drawInfo.GetCellOrigin(j, out originAuthBitmapX, out originAuthBitmapY);
                    drawInfo.GetCellOrigin(indexNodeNn, out instAuthBitmapX, out instAuthBitmapY);

                    // drawing connections links
                    graph.DrawLine(blue,
                        originAuthBitmapX + (float)locationOriginAuth.X,
                        originAuthBitmapY + (float)locationOriginAuth.Y,
                        instAuthBitmapX + (float)locationInstAuth.X,
                        instAuthBitmapY + (float)locationInstAuth.Y);
                }
            }

            bitmap.Save(
                String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "_matching_{0}.png", j),
                ImageFormat.Png);
        }

        blue.Dispose();
        graph.Dispose();
        bitmap.Dispose();
    }

    /// <summary>
    /// Only nodes with stored edges get a "_connections_{i}.png". Those edges lead to larger
    /// indices.
    /// </summary>
    private static void DebugDrawEdges(ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints,
        IDictionary<int, Dictionary<int, GraphEdge>> allEdges)
    {
        double scaling = ((SharpStitchDebugInfo)DebugUtils.DebugInfo).ImageScaling;

        GridLayout drawInfo = new GridLayout(nodes, scaling);
        Bitmap bitmap = new Bitmap(drawInfo.TotalWidth, drawInfo.TotalHeight, PixelFormat.Format32bppArgb);
        Graphics graph = Graphics.FromImage(bitmap);
        graph.SmoothingMode = SmoothingMode.HighQuality;

        // creating inversions for node-bind transforms ~ using them for transforming keypoints
        for (int i = 0; i < nodes.Count; i++)
        {
            if (!allEdges.ContainsKey(i))
                continue;

            Dictionary<int, GraphEdge> edges = allEdges[i];
            GraphNode node = nodes[i];
            ReadOnlyCollection<Keypoint> keypointsI = keypoints[i];

            Transform transform = node.TransformImageCanvas.GetInverse();

            graph.Clear(Color.Black);
            drawInfo.Render(graph);
            foreach (KeyValuePair<int, GraphEdge> item in edges)
            {
                int j = item.Key;
                GraphEdge edge = item.Value;

                GraphNode nodeJ = nodes[j];

                Transform transformJ = nodeJ.TransformImageCanvas.GetInverse();

                ReadOnlyCollection<Keypoint> keypointsJ = keypoints[j];

                int x, y, jx, jy;
                drawInfo.GetCellOrigin(i, out x, out y);
                drawInfo.GetCellOrigin(j, out jx, out jy);

                // drawing known matches on screen
                foreach (Correspondence corr in edge.Correspondences)
                {
                    int indexKeypointA = corr.IndexKeypointSource;
                    int indexKeypointB = corr.IndexKeypointTarget;

                    // The source index is into node i's keypoints and the target index into node
                    // j's.
                    Keypoint keypointA = keypointsI[indexKeypointA];
                    Keypoint keypointB = keypointsJ[indexKeypointB];

                    // transforming keypoints locations from mosaic coordinates to bitmap coordinates
                    Point locationA = transform.TransformPoint(keypointA.Location);
                    Point locationB = transformJ.TransformPoint(keypointB.Location);

                    locationA = new Point(locationA.X * scaling, locationA.Y * scaling, 1.0);
                    locationB = new Point(locationB.X * scaling, locationB.Y * scaling, 1.0);

                    // drawing connections links
                    graph.DrawLine(Pens.Red, x + (float)locationA.X, y + (float)locationA.Y,
                        jx + (float)locationB.X, jy + (float)locationB.Y);
                }
            }

            bitmap.Save(
                String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "_connections_{0}.png", i),
                ImageFormat.Png);
        }

        graph.Dispose();
        bitmap.Dispose();
    }

}
