using System.Drawing;
using System.Linq;
namespace SelectOR;

// esquema de una estación: tendido, cambios y salidas a las aristas fuera del área
public sealed partial class Schematic
{
 public static Schematic Route(RouteGraph g,RoomMapGeo geo,string label,
   System.Collections.Generic.IList<BandDef> bands,System.Action<string>? log=null,
   string? start=null)
 {
  var stBand=new Dictionary<string,BandDef>(StringComparer.Ordinal);
  // A station listed in several bands maps to the last band that lists it.
  foreach (var b in bands) foreach (var s in b.Stations) stBand[s]=b;
  // un tramo con andén de una estación de otra banda pasa a la banda de esa estación.
  // Solo si es corto: si cruza el tendido de punta a punta no es un andén.
  var owner=new Dictionary<int,BandDef>();
  foreach (var b in bands) foreach (var e in b.Edges) owner[e]=b;
  foreach (int e in owner.Keys.ToList())
  {
   string? dest=g.Edges[e].Platforms.Select(q=>q.Item2).FirstOrDefault(n=>n!=null&&stBand.ContainsKey(n!));
   // An edge passes to the band of a station it has a platform for only if it is 800 m or shorter
   // and that station belongs to a different band. A longer edge stays in its own band.
   if (dest==null||ReferenceEquals(stBand[dest],owner[e])||g.Edges[e].Len>800) continue;
   owner[e].Edges=owner[e].Edges.Where(x=>x!=e).ToList();
   stBand[dest].Edges=stBand[dest].Edges.Append(e).ToList();
   owner[e]=stBand[dest];
   log?.Invoke($"tramo {e} (andén de {dest}): a {stBand[dest].Label}");
  }
  var allE=bands.SelectMany(b=>b.Edges).Distinct().ToList();
  var gsp=BandSpine(g,allE,out _);
  // With no spine over all edges, no route diagram is built.
  if (gsp==null) return null;
  var (gcum,ggrid)=PolyIndex(gsp);
  var cl=new BandRouteContext{gsp=gsp,gcum=gcum,ggrid=ggrid,g=g,start=start};
  var P=new List<(BandDef B,List<(double,double)> pl,List<List<(double,double)>> sp,Schematic r,double len,double mid)>();
  foreach (var b in bands)
  {
   try
   {
  var (poly,spurs)=BandSpines(g,b.Edges,b.Stations);
  if (poly==null||poly.Count<2) {log?.Invoke(b.Label+": sin eje");continue;}
  var r=BuildBand(g,geo,b.Label,b.Stations,poly,1,b.Edges,spurs);
  if (r==null||r.Tracks.Count==0) {log?.Invoke(b.Label+": sin esquema");continue;}
  // Polyline length. For example, (0,0),(3,4),(3,10) gives 5+6=11.
  double len=0;for (int i=1;i<poly.Count;i++) len+=Math.Sqrt((poly[i].Item1-poly[i-1].Item1)*(poly[i].Item1-poly[i-1].Item1)+(poly[i].Item2-poly[i-1].Item2)*(poly[i].Item2-poly[i-1].Item2));
  // dónde cae la banda a lo largo del eje de todo el tendido; sirve para orientar la línea principal
  P.Add((b,poly,spurs,r,len,(alongSpine(poly[0])+alongSpine(poly[^1]))/2));
   }
   catch (Exception ex) {log?.Invoke(b.Label+": "+ex.Message);}
  }
  if (P.Count==0) return null;
  int N=P.Count;

  var conn=new HashSet<(int,int,int,int)>();   // (banda i, extremo, banda j, extremo)
  connect();
  for (int i=0;i<N;i++)
   if (log!=null) log($"{P[i].B.Label}: {P[i].len:0} m · empalma con {string.Join(", ",Enumerable.Range(0,N).Where(j=>j!=i&&adjacent(i,j)).Select(bandName))}");

  var chain=new List<int>{0};double bestLen=-1;
  // la banda que contiene la estación de partida
  int startB=start==null?-1:P.FindIndex(x=>x.B.Stations.Contains(start,StringComparer.Ordinal));
  if (startB>=0)
  {
   var dist=new Dictionary<int,double>{[startB]=0};var prev=new Dictionary<int,int>();
   var q=new PriorityQueue<int,double>();q.Enqueue(startB,0);
   while (q.TryDequeue(out int a,out double da))
   {
    // The queue keeps outdated entries, so an entry costing more than the best known distance is
    // skipped.
    if (da>dist[a]+1e-9) continue;
    for (int b=0;b<N;b++) if (b!=a&&adjacent(a,b))
    {
     // The cost of a step is the length of the band being entered. The start band therefore costs
     // 0, and A→B→C costs len(B)+len(C).
     double nd=da+P[b].len;
     if (!dist.TryGetValue(b,out double old)||nd<old) {dist[b]=nd;prev[b]=a;q.Enqueue(b,nd);}
    }
   }
   // The main line runs from the start band to the band with the largest accumulated length. Bands
   // that are not reachable never appear in dist.
   int best=dist.OrderByDescending(kv=>kv.Value).First().Key;
   chain=new List<int>();
   // Walks back through prev until it reaches the start band, which has no predecessor, and builds
   // the chain from start to end.
   for (int a=best;;a=prev[a]){chain.Insert(0,a);if (!prev.ContainsKey(a)) break;}
  }
  else
  {
   foreach (int ib in Enumerable.Range(0,N)) longestChain(new(){ib},P[ib].len);
   if (P[chain[0]].mid>P[chain[^1]].mid) chain.Reverse();     // la cola a la izquierda
  }
  var order=new List<int>(chain);
  var parent=new Dictionary<int,int>();
  for (int i=1;i<chain.Count;i++) parent[chain[i]]=chain[i-1];
  // order grows while it is being scanned, so bands are added breadth-first outward from the main
  // line.
  for (int k=0;k<order.Count;k++)
  {
   for (int j=0;j<N;j++) if (!order.Contains(j)&&adjacent(order[k],j))
   {order.Add(j);parent[j]=order[k];}
  }
  foreach (int j in Enumerable.Range(0,N).Where(i=>!order.Contains(i)).ToList())
   order.Add(j);   // lo que no cuelga del tendido principal, al final
  // cada rama cuelga de la estación de la que sale, que puede estar en un ramal
  for (int k=chain.Count;k<order.Count;k++)
  {
   int i=order[k];
   var attached=order.Take(k).Where(j=>adjacent(i,j)).ToList();
   if (attached.Count>0) parent[i]=attached[0];
  }
  if (log!=null) log("línea principal: "+string.Join(" → ",chain.Select(bandName))
    +" · ramales: "+string.Join(", ",order.Skip(chain.Count).Select(branchName)));

  foreach (int i in order)
  {
   int armAt=-1,armTo=-1;string? truePoint=null;
   // Only the first band of a chain that was found from the start station is given that station as
   // its entry point.
   if (chain.IndexOf(i)==0&&startB>=0) truePoint=start;
   try
   {
   var (poly2,spurs2)=BandSpines(g,P[i].B.Edges,P[i].B.Stations,armAt,truePoint,armTo);
   if (poly2==null||poly2.Count<2) continue;
   var r=BuildBand(g,geo,P[i].B.Label,P[i].B.Stations,poly2,1,P[i].B.Edges,spurs2);
   if (r!=null&&r.Tracks.Count>0) P[i]=(P[i].B,poly2,spurs2,r,P[i].len,P[i].mid);
   if (log!=null) {Func<(double,double),string> s2=q=>$"{q.Item1:0},{q.Item2:0}";
     string pl=r==null?"":string.Join(", ",r.Platforms.Select(q=>q.Station).Where(q=>q!=null).Distinct());
     log($"   {bandName(i)} desde {truePoint??"nudo "+armAt}: eje {s2(poly2[0])} → {s2(poly2[^1])} · ramales: {string.Join(", ",spurs2.Select(s=>s2(s[^1])))} · andenes de: {pl}");}
   }
   catch (Exception ex) {if (log!=null) log(P[i].B.Label+" (desde su entrada): "+ex.Message);}
  }
  // The bands were rebuilt, so their ends have moved and the joins must be computed again.
  connect();   // las uniones, con las bandas ya rehechas
  foreach (int i in order)
  {
   if (!parent.TryGetValue(i,out int pi))
   {
    if (chain.Count<=1||i!=chain[0]) continue;
    pi=chain[1];
    var ends=endPairs(i,pi).Select(t=>t.Item1).ToList();
    var rend=Ends(P[i].r);
    var xs=ends.Where(rend.ContainsKey).SelectMany(n=>rend[n]).Select(q=>q.X).ToList();
    if (xs.Count==0) continue;
    // This is true when the joins to the next band sit nearer the left edge of the drawing. In
    // that case the band is rebuilt mirrored (-1).
    bool sb=xs.Average()-P[i].r.Bounds.Left<P[i].r.Bounds.Right-xs.Average();
    if (sb) {var r=BuildBand(g,geo,P[i].B.Label,P[i].B.Stations,P[i].pl,-1,P[i].B.Edges,P[i].sp);if (r!=null&&r.Tracks.Count>0) P[i]=(P[i].B,P[i].pl,P[i].sp,r,P[i].len,P[i].mid);}
    continue;
   }
   var ra=endPairs(i,pi).Select(t=>t.Item1).ToList();
   var re=Ends(P[i].r);
   var xa=ra.Where(re.ContainsKey).SelectMany(n=>re[n]).Select(q=>q.X).ToList();
   if (xa.Count==0) continue;
   bool lft=xa.Average()-P[i].r.Bounds.Left<P[i].r.Bounds.Right-xa.Average();
   bool wantLeft=true;
   if (wantLeft==lft) continue;
   var r2=BuildBand(g,geo,P[i].B.Label,P[i].B.Stations,P[i].pl,-1,P[i].B.Edges,P[i].sp);
   if (r2!=null&&r2.Tracks.Count>0) P[i]=(P[i].B,P[i].pl,P[i].sp,r2,P[i].len,P[i].mid);
  }
  var placed=new List<int>();
  var dir=new Dictionary<int,int>();
  foreach (int i in order)
  {
   var r=P[i].r;
   // The first band placed has its left edge moved to x 0, and every later band is positioned
   // relative to it.
   if (placed.Count==0) {r.Translate(-r.Bounds.Left,0);placed.Add(i);continue;}
   float dx,dy;
   if (parent.TryGetValue(i,out int pp))
   {
    var rp=P[pp].r;
    var e1=Ends(rp);var e2=Ends(r);
    var pairs2=new List<(PointF,PointF)>();
    foreach ((int b1,int b2) in endPairs(i,pp))
     if (e2.TryGetValue(b1,out var c1)&&e1.TryGetValue(b2,out var c2))
      foreach (var p in c1) pairs2.Add((c2.OrderBy(q=>Math.Abs(q.Y-p.Y)).First(),p));
    // With no matching ends, the band is placed 60 to the right of its parent, at the same height.
    if (pairs2.Count==0) {dx=rp.Bounds.Right+60f-r.Bounds.Left;dy=0;}
    else
    {
     // Pairs are grouped by their vertical offset in whole rows. The most common offset wins, and
     // ties go to the offset nearest 0. This keeps as many joins as possible on straight lines.
     var bestPair=pairs2.GroupBy(c=>(int)Math.Round((c.Item1.Y-c.Item2.Y)/Row)).OrderByDescending(q=>q.Count()).ThenBy(q=>Math.Abs(q.Key)).First().ToList();
     dy=bestPair[0].Item1.Y-bestPair[0].Item2.Y;      // hilo recto
     // Leaves at least a 60-unit gap between every pair of joined ends.
     dx=pairs2.Max(c=>c.Item1.X+60f-c.Item2.X);
     if (chain.Contains(i)) dx=Math.Max(dx,rp.Bounds.Right+60f-r.Bounds.Left);    // las de la línea principal a la derecha
    }
    // si la pieza choca con otra ya puesta en el sitio del hilo recto, se aparta arriba o
    // abajo de la pieza de la que cuelga hasta que quepa
    if (blocks(i,dx,dy,50f)||(!chain.Contains(i)&&r.Bounds.Left+dx<rp.Bounds.Right+30f))
    {
     var mcB=P[i].pl[P[i].pl.Count/2];
     double vS=rp.AxisV(mcB.Item1,mcB.Item2);
     // el lado sale de hacia dónde se inclina la pieza de la que cuelga, salvo que ésta
     // ya se haya apartado a un lado
     double cv=rp.Tracks.Average(t=>t.V),cy=rp.Tracks.Average(t=>t.Pts.Average(q=>q.Y));
     // This sums (V−mean V)·(y−mean y) over the tracks of the parent. Its sign shows whether the
     // parent's tracks rise or fall in y as V grows.
     double lean=rp.Tracks.Sum(t=>(t.V-cv)*(t.Pts.Average(q=>q.Y)-cy));
     bool wantBelow=(vS-cv)*lean>0;
     // Once a parent has been moved to one side, its children go to the same side.
     if (dir.TryGetValue(pp,out int force)&&force!=0) wantBelow=force>0;
     dir[i]=wantBelow?1:-1;
     dy=wantBelow?Math.Max(dy,rp.Bounds.Bottom+320f-r.Bounds.Top)
                 :Math.Min(dy,rp.Bounds.Top-320f-r.Bounds.Bottom);
     // Moves the band at most 400 steps: by Row when going down and by 26 when going up, until
     // nothing blocks it with a 320 margin.
     for (int k=0;k<400&&blocks(i,dx,dy,320f);k++) dy+=wantBelow?Row:-26f;
    }
   } else
   {
    // A band hanging from nothing is placed at x 0, 100 below the lowest part placed so far.
    float baseY=placed.Max(q=>P[q].r.Bounds.Bottom);
    dx=-r.Bounds.Left;dy=baseY+100f-r.Bounds.Top;
   }
   r.Translate(dx,dy);placed.Add(i);
   if (log!=null) log($"{r.Station}: en x {r.Bounds.Left:0}..{r.Bounds.Right:0}, y {r.Bounds.Top:0}..{r.Bounds.Bottom:0}{(r.Flip<0?" (girada)":"")}");
  }
  var rs=placed.Select(i=>P[i].r).ToList();
  var rl=new Schematic{_g=g,Station=label,_parts=rs,_partOf=new(),_bandSt=new(StringComparer.Ordinal)};
  // cada unión se dibuja como un hilo entre los extremos más próximos de las dos piezas
  var pts=P.Select(t=>Ends(t.r)).ToList();
  foreach (var c in conn)
  {
   int i=c.Item1,a=c.Item2,j=c.Item3,b=c.Item4;
   if (!(pts[i].TryGetValue(a,out var e1)&&pts[j].TryGetValue(b,out var e2))) continue;
   var best=e1.SelectMany(_=>e2.Select(_2=>(_,_2))).OrderBy(t=>Math.Abs(t._.X-t._2.X)+Math.Abs(t._.Y-t._2.Y)).First();
   // Ends less than 0.5 apart (by |dx|+|dy|) already touch, so no line is drawn between them.
   if (Math.Abs(best._.X-best._2.X)+Math.Abs(best._.Y-best._2.Y)<0.5f) continue;   // tocan: hilo nulo
   // Link points always run from the left end to the right end.
   PointF lo=best._.X<=best._2.X?best._:best._2,hi=best._.X<=best._2.X?best._2:best._;
   rl.Links.Add(LinkPts(lo,hi));
  }
  foreach (var r in rs)
  {
   // An edge shared by several parts belongs to the first part that holds it.
   foreach (int k in r._byEdge.Keys) rl._partOf.TryAdd(k,r);
   foreach (string s in r._bandSt) rl._bandSt.Add(s);
   rl.Tracks.AddRange(r.Tracks);rl.Switches.AddRange(r.Switches);rl.Slips.AddRange(r.Slips);
   rl.Crossings.AddRange(r.Crossings);rl.Bridges.AddRange(r.Bridges);rl.SlipNodes.AddRange(r.SlipNodes);
   rl.SlipGroups.AddRange(r.SlipGroups);rl.ScissorGroups.AddRange(r.ScissorGroups);rl.HiddenEdges.UnionWith(r.HiddenEdges);
   rl.Missing.AddRange(r.Missing);rl.Buffers.AddRange(r.Buffers);
   rl.Signals.AddRange(r.Signals);rl.LevelXs.AddRange(r.LevelXs);rl.Platforms.AddRange(r.Platforms);rl.SidingLabels.AddRange(r.SidingLabels);rl.KmPosts.AddRange(r.KmPosts);
   rl.Rows=Math.Max(rl.Rows,r.Rows);
  }
  // los extremos de los hilos
  var linkEnds=rl.Links.SelectMany(l=>new[]{l[0],l[^1]}).ToList();
  // Exits whose node falls in 10000–19999 are not passed on.
  foreach (var r in rs) rl.Exits.AddRange(r.Exits.Where(e=>!(e.Node is >=10000 and <20000)));
  var bs=rs[0].Bounds;foreach (var r in rs.Skip(1)) bs=RectangleF.Union(bs,r.Bounds);
  rl.Bounds=bs;
  if (log!=null) log($"empalmes: {conn.Count} · dibujados {rl.Links.Count}");
  return rl;

  // el estado de las funciones locales vive en cl (BandRouteContext)
  double alongSpine((double,double) q)=>cl.AlongSpine(q);
  string bandName(int i)=>cl.BandName(i);
  void connect(){cl.P=P;cl.N=N;cl.conn=conn;cl.Connect();}
  bool adjacent(int i,int j){cl.conn=conn;return cl.Adjacent(i,j);}
  List<(int,int)> endPairs(int i,int j)=>cl.EndPairs(i,j);
  void longestChain(List<int> path,double acc){cl.P=P;cl.N=N;cl.chain=chain;cl.bestLen=bestLen;cl.LongestChain(path,acc);chain=cl.chain;bestLen=cl.bestLen;}
  string branchName(int i){cl.parent=parent;return cl.BranchName(i);}
  bool blocks(int i,float dx,float dy,float margin=50f){cl.placed=placed;return cl.Blocks(i,dx,dy,margin);}
 }
}
