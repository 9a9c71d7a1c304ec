/*
 * Builds a decorated version of a stage map. DecorateAll takes the map returned by
 * MapDataUtility.TrimCopy and marks occupied cells in definiteTiles. From those marks it derives
 * the occupied column range (minX, maxX) and each column's top and bottom rows (minYDic, maxYDic);
 * y grows downward. Eight steps then run in a fixed order: background, pillars, roofs, ceiling
 * holes, pipes, windows and fans go on layer 0, alarm lamps on layer 2, and wires become custom
 * objects, while gameplay tiles are read from layer 1. All working state is static, and later
 * steps depend on the extents earlier steps widen or overwrite and on the furrowRanges and
 * punchRects lists filled by steps 3 and 4. Random choices come from UnityEngine.Random and
 * Melvezo.RandomEx, so each call can give a different layout.
 */
using DG.Tweening;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LodeRunner
{
    /// <summary>
    /// マップ装飾クラス。
    /// </summary>
    public class StageDecorator
    {
        /// <summary>
        /// デフォ背景タイル行。
        /// </summary>
        static TileRow defaultBackStandTile;

        /// <summary>
        /// 溶けたレンガタイル行。
        /// </summary>
        static TileRow meltedBrickTile;

        /// <summary>
        /// レンガ下装飾枠タイル行。
        /// </summary>
        static TileRow underDecoFrameTile;

        /// <summary>
        /// レンガ下装飾枠終端タイル行。
        /// </summary>
        static TileRow underDecoFrameEndTile;

        /// <summary>
        /// 装飾パイプタイル行。
        /// </summary>
        static TileRow upperDecoPipeTile;

        /// <summary>
        /// 屋根角タイル行。
        /// </summary>
        static TileRow roofCornerTile;

        /// <summary>
        /// 窓タイル行。
        /// </summary>
        static TileRow windowTile;

        /// <summary>
        /// 換気扇タイル行。
        /// </summary>
        static TileRow fanTile;

        /// <summary>
        /// 警報ランプタイル行。
        /// </summary>
        static TileRow alarmLampTile;

        /// <summary>
        /// パイプ（縦）タイル行。
        /// </summary>
        static TileRow pipeVTile;

        /// <summary>
        /// パイプ付着（縦）タイル行。
        /// </summary>
        static TileRow pipeV_AttachTile;

        /// <summary>
        /// パイプ（横）タイル行。
        /// </summary>
        static TileRow pipeHTile;

        /// <summary>
        /// パイプ付着（横）タイル行。
        /// </summary>
        static TileRow pipeH_AttachTile;

        /// <summary>
        /// エルボパイプタイル行。
        /// </summary>
        static TileRow pipeElbowTile;

        /// <summary>
        /// 上部デコパイプに付着したパイプ（縦）タイル行。
        /// </summary>
        static TileRow pipeV_UppderDecoPipeTile;

        /// <summary>
        /// レンガタイル行リスト。
        /// </summary>
        static List<TileRow> brickTiles;

        /// <summary>
        /// 固体タイル行リスト。
        /// </summary>
        static List<TileRow> solidTiles;

        /// <summary>
        /// 固定位置に配置されているであろうタイル行リスト。
        /// </summary>
        static List<TileRow> fixedTiles;

        /// <summary>
        /// アルファタイル行リスト。
        /// </summary>
        static List<TileRow> alphaTiles;

        /// <summary>
        /// ハシゴタイル行リスト。
        /// </summary>
        static List<TileRow> ladderTiles;

        /// <summary>
        /// 内部設置ワイヤーセットたち。
        /// </summary>
        static List<WireSet> insideWireSets = new List<WireSet>();

        /// <summary>
        /// 溝設置ワイヤーセットたち。
        /// </summary>
        static List<WireSet> furrowWireSets = new List<WireSet>();



        /// <summary>
        /// 装飾対象のマップデータ。
        /// </summary>
        static MapData mapData;

        /// <summary>
        /// マップデータのサイズ。
        /// </summary>
        static PointI size;

        /// <summary>
        /// 「こここそ配置開始ないし配置終了地点だろ。」という確定している場所かどうかを保持するリスト。
        /// </summary>
        static List2D<bool> definiteTiles = new List2D<bool>();

        /// <summary>
        /// マップ内でタイルが存在する座標の最左値。
        /// </summary>
        static int minX;

        /// <summary>
        /// マップ内でタイルが存在する座標の最右値。
        /// </summary>
        static int maxX;

        /// <summary>
        /// 各Xに対応するマップ内でタイルが存在する座標の最下値。
        /// </summary>
        static Dictionary<int, int> minYDic = new Dictionary<int, int>();

        /// <summary>
        /// 各Xに対応するマップ内でタイルが存在する座標の最上値。
        /// </summary>
        static Dictionary<int, int> maxYDic = new Dictionary<int, int>();

        /// <summary>
        /// 天井から生える棒タイルが連続する範囲たち。
        /// </summary>
        static List<RangeI> furrowRanges = new List<RangeI>();

        /// <summary>
        /// 天井の穴たち。
        /// </summary>
        static List<RectI> punchRects = new List<RectI>();

        /// <summary>
        /// 不正な位置。
        /// </summary>
        static readonly PointI INVALID_POS = new PointI(-100, -100);



        /// <summary>
        /// 静的コンストラクタ。
        /// </summary>
        static StageDecorator()
        {
            // Runs once, before the class is first used, and loads the asset from a Resources
            // folder by its type name. When it is missing, both wire set lists stay empty, so
            // GetInstallableWireSet finds nothing and step 8 places no wires.
            WireSetData data = Resources.Load<WireSetData>(nameof(WireSetData));
            if (data == null)
            {
                Debug.LogWarning($"{nameof(WireSetData)} resource not found.");
                return;
            }

            // Sets flagged isInside serve the ceiling holes, since step 8 asks with isInside true
            // for punchRects; the others serve the roof furrows.
            for (int i = 0; i < data.wireSets.Count; i++)
            {
                WireSet wireSet = data.wireSets[i];
                if (wireSet.isInside)
                    insideWireSets.Add(wireSet);
                else
                    furrowWireSets.Add(wireSet);
            }

            // InvertedWireSets are split by the same flag and appended after the plain sets, so
            // both take part in the random pick in GetInstallableWireSet.
            for (int i = 0; i < data.InvertedWireSets.Count; i++)
            {
                WireSet invertedWireSet = data.InvertedWireSets[i];
                if (invertedWireSet.isInside)
                    insideWireSets.Add(invertedWireSet);
                else
                    furrowWireSets.Add(invertedWireSet);
            }
        }

        /// <summary>
        /// 装飾実行。
        /// </summary>
        public static MapData DecorateAll(MapData mapData_)
        {
            // The numbers are handed to TrimCopy as they stand. Every later step reads and writes
            // the map it returns, not mapData_.
            MapData mapData = MapDataUtility.TrimCopy(mapData_, 4, 4, 6, 5);
            // Must come before UpdateDefiniteTiles, because it sets size and the tile lists
            // (including fixedTiles) that the occupancy scan reads.
            SetMapData(mapData);

            // Fills definiteTiles and the extents minX, maxX, minYDic and maxYDic. The steps below
            // read and reshape those extents, so their order matters.
            UpdateDefiniteTiles();

            // 1. 背景
            DecorateStep1_Back();
            // 2. 支柱
            DecorateStep2_Pillar();
            // 3. 外側屋根
            DecorateStep3_Roof();
            // 4. 天井の穴
            DecorateStep4_Punch();
            // 5. パイプ
            DecorateStep5_Pipe();
            // 6. 内壁装飾
            DecorateStep6_Interior();
            // 7. 警報ランプ
            DecorateStep7_Alarm();
            // 8. ワイヤー
            DecorateStep8_Wire();

            // The static field holds the same map as the local variable passed to SetMapData.
            return StageDecorator.mapData;
        }

        #region 装飾の手順：1. 背景

        /// <summary>
        /// 装飾の手順：1. 背景
        /// </summary>
        static void DecorateStep1_Back()
        {
            // マップガバっと広げる
            int leftExtendMax = Mathf.Max(3 - (maxX - minX + 1), 0);
            // Stages narrower than three columns are widened to three. For a single column
            // leftExtendMax is 2, the left share is drawn from 0..2 and the rest goes right;
            // stages three or more wide get no extension.
            int leftExtend = UnityEngine.Random.Range(0, leftExtendMax + 1);
            int rightExtend = leftExtendMax - leftExtend;

            // New columns copy the top and bottom rows of the nearest original edge column, so the
            // extents stay defined for every x the later steps visit.
            for (int x = minX - leftExtend; x <= maxX + rightExtend; x++)
            {
                if (x < minX)
                    minYDic[x] = minYDic[minX];

                if (x > maxX)
                    minYDic[x] = minYDic[maxX];

                if (x < minX)
                    maxYDic[x] = maxYDic[minX];

                if (x > maxX)
                    maxYDic[x] = maxYDic[maxX];


                int minY = minYDic[x];
                int maxY = maxYDic[x];

                for (int y = minY; y <= maxY; y++)
                {
                    // On the bottom row, a cell whose gameplay tile is solid gets no background
                    // behind it.
                    if (y == maxY && IsTileKind(1, x, y, solidTiles))
                        continue;

                    // Only empty background cells are filled, so existing layer 0 tiles are kept.
                    if (IsTileEmpty(0, x, y))
                        SetTile(0, x, y, defaultBackStandTile);
                }
            }

            // The widened range is recorded only after the loop, which needs the old minX and maxX
            // to find the edge columns it copies.
            minX -= leftExtend;
            maxX += rightExtend;
        }

        #endregion

        #region 装飾の手順：2. 支柱設置

        /// <summary>
        /// 装飾の手順：2. 支柱設置
        /// </summary>
        static void DecorateStep2_Pillar()
        {
            // Pillars are two columns wide and repeat every pillarSpan + 2 columns; the gaps
            // between them are the furrows handled below.
            int xCount = maxX - minX + 1;
            List<int> tryPillarSpans = new List<int>();
            // This is the smallest gap tried: 2 for stages under 15 columns, otherwise 3. Spans go
            // up to 5.
            int maxSpan = xCount < 15 ? 2 : 3;
            for (int span = maxSpan; span <= 5; span++)
            {
                // Keeps spans whose leftover width, after packing pillars at this pitch, is at
                // most six columns.
                if ((xCount - 2) % (span + 2) <= 6)
                    tryPillarSpans.Add(span);
            }

            int pillarSpan = tryPillarSpans[UnityEngine.Random.Range(0, tryPillarSpans.Count)];
            // The most pillars that fit. With 20 columns and span 3 the pitch is 5, so (20 - 2) /
            // 5 + 1 = 4 pillars, covering 3 * 5 + 2 = 17 columns.
            int maxPillarCount = (xCount - 2) / (pillarSpan + 2) + 1;
            int minPillarCount = maxPillarCount;
            // Lowers the count while one fewer pillar would still leave at most six spare columns.
            // For 12 columns with span 2, 12 - 6 = 6 gives a minimum of 2, and the next test, 12 -
            // 2 = 10, stops the loop.
            while (xCount - ((minPillarCount - 2) * (pillarSpan + 2) + 2) <= 6 && minPillarCount > 1)
            {
                minPillarCount--;
            }
            int pillarCount = UnityEngine.Random.Range(minPillarCount, maxPillarCount + 1);
            // Width from the first pillar's left column to the last pillar's right column.
            int pillarAndFurrowWidth = (pillarCount - 1) * (pillarSpan + 2) + 2;
            int lackWidth = xCount - pillarAndFurrowWidth;
            // The spare columns are split between the two sides, with an odd column going left or
            // right at random; 3 spare columns give an offset of 1 or 2.
            int offset = (UnityEngine.Random.Range(0, 2) == 1) ? lackWidth / 2 : lackWidth - lackWidth / 2;

            List<int> pillarXs = new List<int>();

            for (int i = 0; i < pillarCount; i++)
            {
                // Each pillar adds its left and right column, so pillarXs holds pairs: even
                // indices are left columns and odd indices are right columns.
                int pillarLeft = minX + offset + pillarSpan * i + 2 * i;
                pillarXs.Add(pillarLeft);
                pillarXs.Add(pillarLeft + 1);
            }

            // 支柱間を処理
            for (int i = 0; i < pillarXs.Count / 2 - 1; i++)
            {
                // The furrow lies strictly between pillar i's right column and pillar i + 1's left
                // column.
                int furrowLeft = pillarXs[i * 2 + 1] + 1;
                int furrowRight = pillarXs[i * 2 + 2] - 1;
                // Starts at the deepest bottom row in the furrow, which is the largest y because y
                // grows downward.
                int fillingY = 0;
                for (int x = furrowLeft; x <= furrowRight; x++)
                {
                    if (maxYDic[x] > fillingY)
                        fillingY = maxYDic[x];
                }

                // Wherever two neighbouring columns share a bottom row, the fill level is capped
                // at that row. Bottoms 8, 10, 10, 12 first give 12, then 10.
                int beforeY = -1;
                for (int x = furrowLeft; x <= furrowRight; x++)
                {
                    int y = maxYDic[x];
                    if (y == beforeY)
                        fillingY = Mathf.Min(y, fillingY);

                    beforeY = y;
                }

                for (int x = furrowLeft; x <= furrowRight; x++)
                {
                    // The bottom cell gets background only if it is still empty and not below the
                    // fill level. The loop after it fills every row beneath, down to fillingY.
                    if (IsTileEmpty(0, x, maxYDic[x]) && maxYDic[x] <= fillingY)
                        SetTile(0, x, maxYDic[x], defaultBackStandTile);

                    for (int y = maxYDic[x] + 1; y <= fillingY; y++)
                    {
                        SetTile(0, x, y, defaultBackStandTile);
                    }

                    // A column's bottom drops to the fill level only where the gameplay cell there
                    // is empty, a bar or a ladder; bricks and solids keep their row.
                    if (IsTileKind(1, x, maxYDic[x], alphaTiles) || IsTileEmpty(1, x, maxYDic[x]))
                    {
                        if (maxYDic[x] <= fillingY)
                            maxYDic[x] = fillingY;
                    }
                }


                // When there is no room below the fill level, this furrow gets neither a frame nor
                // a pipe.
                if (fillingY + 1 >= size.y)
                    continue;


                // レンガ下装飾枠設置
                for (int x = furrowLeft; x <= furrowRight; x++)
                {
                    // Columns whose bottom still lies below the fill level get no frame under
                    // them.
                    if (maxYDic[x] > fillingY)
                        continue;

                    SetTile(0, x, fillingY + 1, underDecoFrameTile);
                }


                // パイプ設置
                if (Melvezo.RandomEx.Probability(0.3f))
                {
                    // Random.Range with ints excludes the upper bound, so the pipe row is two or
                    // three rows below the fill level, in 30% of furrows.
                    int pipeY = UnityEngine.Random.Range(fillingY + 2, fillingY + 4);
                    for (int x = furrowLeft; x <= furrowRight; x++)
                    {
                        // The pipe is laid only under columns that end above it and only where
                        // both layers are empty.
                        if (maxYDic[x] >= pipeY)
                            continue;

                        if (IsTileEmpty(0, x, pipeY) && IsTileEmpty(1, x, pipeY))
                            SetTile(0, x, pipeY, pipeHTile);
                    }
                }
            }

            // Running maximum of the bottom row of the column just after each pillar, so each
            // pillar column's recorded bottom follows the deepest furrow seen so far.
            int maxFilledY = 0;
            for (int i = 0; i < pillarXs.Count; i += 2)
            {
                int furrowUpperX = pillarXs[i + 1] + 1;
                // The last pillar has no furrow after it, and ContainsKey skips columns outside
                // the extents.
                if (i < pillarXs.Count - 2 && maxYDic.ContainsKey(furrowUpperX))
                    maxFilledY = Mathf.Max(maxFilledY, maxYDic[furrowUpperX]);

                for (int j = 0; j < 2; j++)
                {
                    int pillarX = pillarXs[i + j];
                    // Pillar columns get background from their bottom row to the map's last row
                    // wherever layer 0 is empty.
                    for (int y = maxYDic[pillarX]; y < size.y; y++)
                    {
                        if (IsTileEmpty(0, pillarX, y))
                            SetTile(0, pillarX, y, defaultBackStandTile);
                    }

                    // As in the furrows, a pillar column's recorded bottom is set to maxFilledY
                    // only over an empty, bar or ladder cell.
                    if (IsTileKind(1, pillarX, maxYDic[pillarX], alphaTiles) || IsTileEmpty(1, pillarX, maxYDic[pillarX]))
                        maxYDic[pillarX] = maxFilledY;
                }
            }


            // 左外面を処理
            bool into = false;
            bool isEnd = false;
            // completeLevel is the deepest bottom row met so far while walking from the outer edge
            // toward the first pillar; it only ever increases.
            int completeLevel = 0;
            // Left outer strip: columns from minX up to, but not including, the first pillar's
            // left column.
            for (int x = minX; x < pillarXs[0]; x++)
            {
                int uppderY = maxYDic[x];
                // A deeper column raises the level and restarts the search for where the frame
                // begins.
                if (uppderY > completeLevel)
                {
                    // 補完レベル引き上げ
                    completeLevel = uppderY;
                    into = false;
                }

                // Every column takes the level as its bottom and gets background between its old
                // bottom and the level.
                maxYDic[x] = completeLevel;

                // ここで許容外穴埋め作業
                for (int y = completeLevel; y > uppderY; y--)
                {
                    SetTile(0, x, y, defaultBackStandTile);
                }

                // レンガがくるまでカット
                if (!into)
                {
                    // The frame begins at the first column whose cell at the level is empty, a bar
                    // or a ladder, and that first column gets the end tile.
                    if (IsTileEmpty(1, x, completeLevel) || IsTileKind(1, x, completeLevel, alphaTiles))
                    {
                        into = true;
                        isEnd = true;
                    }
                }

                if (into)
                {
                    if (IsTileEmpty(0, x, completeLevel))
                        SetTile(0, x, completeLevel, defaultBackStandTile);

                    if (isEnd)
                    {
                        isEnd = false;
                        // Frame tiles go one row below the level. Example: bottoms 6, 6, 8 with a
                        // brick at the first column. The second column gets the end tile at row 7,
                        // and the third raises the level to 8 and restarts the search.
                        SetTile(0, x, completeLevel + 1, underDecoFrameEndTile);
                    }
                    else
                        SetTile(0, x, completeLevel + 1, underDecoFrameTile);
                }
            }

            // 右外面を処理
            into = false;
            isEnd = false;
            completeLevel = 0;
            // Mirror of the left strip: walks from maxX leftward to just past the last pillar's
            // right column, and flips the end tile horizontally.
            for (int x = maxX; x > pillarXs[pillarXs.Count - 1]; x--)
            {
                int upperY = maxYDic[x];
                if (upperY > completeLevel)
                {
                    // 補完レベル引き上げ
                    completeLevel = upperY;
                    into = false;
                }

                maxYDic[x] = completeLevel;

                // ここで許容外穴埋め作業
                for (int y = completeLevel; y > upperY; y--)
                {
                    SetTile(0, x, y, defaultBackStandTile);
                }

                // レンガがくるまでカット
                if (!into)
                {
                    if (IsTileEmpty(1, x, completeLevel) || IsTileKind(1, x, completeLevel, alphaTiles))
                    {
                        into = true;
                        isEnd = true;
                    }
                }

                if (into)
                {
                    if (IsTileEmpty(0, x, completeLevel))
                        SetTile(0, x, completeLevel, defaultBackStandTile);

                    if (isEnd)
                    {
                        isEnd = false;
                        SetTile(0, x, completeLevel + 1, underDecoFrameEndTile, tk2dTileFlags.FlipX);
                    }
                    else
                        SetTile(0, x, completeLevel + 1, underDecoFrameTile);
                }
            }

            // 支柱周辺を補正
            for (int i = 0; i < pillarXs.Count; i += 2)
            {
                int pillarOuterX = pillarXs[i];
                // If the two columns left of a pillar share a bottom row and both cells beneath
                // are empty, the column next to the pillar gets an end frame tile. ContainsKey
                // guards columns outside the extents.
                if (maxYDic.ContainsKey(pillarOuterX - 1) &&
                    maxYDic.ContainsKey(pillarOuterX - 2) &&
                    maxYDic[pillarOuterX - 1] == maxYDic[pillarOuterX - 2] &&
                    IsTileEmpty(0, pillarOuterX - 1, maxYDic[pillarOuterX - 1] + 1) &&
                    IsTileEmpty(0, pillarOuterX - 2, maxYDic[pillarOuterX - 2] + 1))
                {
                    SetTile(0, pillarOuterX - 1, maxYDic[pillarOuterX - 1] + 1, underDecoFrameEndTile);
                }

                int nextPillarOuterX = pillarXs[i + 1];
                // Same check on the two columns right of the pillar, with the tile flipped.
                if (maxYDic.ContainsKey(nextPillarOuterX + 1) &&
                    maxYDic.ContainsKey(nextPillarOuterX + 2) &&
                    maxYDic[nextPillarOuterX + 1] == maxYDic[nextPillarOuterX + 2] &&
                    IsTileEmpty(0, nextPillarOuterX + 1, maxYDic[nextPillarOuterX + 1] + 1) &&
                    IsTileEmpty(0, nextPillarOuterX + 2, maxYDic[nextPillarOuterX + 2] + 1))
                {
                    SetTile(0, nextPillarOuterX + 1, maxYDic[nextPillarOuterX + 1] + 1, underDecoFrameEndTile, tk2dTileFlags.FlipX);
                }
            }
        }

        #endregion

        #region 装飾の手順：3. 屋根作成

        /// <summary>
        /// 装飾の手順：3. 屋根作成
        /// </summary>
        static void DecorateStep3_Roof()
        {
            // InstallFurrow adds to this list and DecorateStep5_2_1 reads it, so it is reset on
            // each run.
            furrowRanges.Clear();

            // Fewer than seven columns leave no room for two three-column roofs with a furrow
            // between them, so a single roof covers the whole width.
            if (maxX - minX + 1 < 7)
                DecorateStep3_1();
            else
                DecorateStep3_2();
        }

        static void DecorateStep3_1()
        {
            // The top row is the highest column top, lifted by 2 to 4 rows (the int upper bound 5
            // is excluded).
            int topY = GetTopY(minX, maxX) - UnityEngine.Random.Range(2, 5);
            InstallRoof(minX, maxX, topY);
        }

        static void DecorateStep3_2()
        {
            // Width left after a three-column roof at each end. The layout is a three-column roof,
            // then each furrow followed by a three-column roof, summing to the full width.
            int middleWidth = maxX - minX - 5;

            // 溝たちの長さを求める
            int[] furrowWidths;

            // A narrow middle gets one furrow spanning all of it: 3 + middleWidth + 3 columns.
            if (middleWidth < 6)
            {
                furrowWidths = new int[1];
                furrowWidths[0] = (maxX - 3) - (minX + 3) + 1;
            }
            else
            {
                // furrowCount counts the roofs between furrows, so there are furrowCount + 1
                // furrows, each 1 to 5 wide. For 20 columns middleWidth is 14 and both bounds come
                // out as 2, giving three furrows.
                int maxFurrowCount = (middleWidth - 1) / 5;
                int minFurrowCount = (middleWidth - 1) / 8;
                if (middleWidth - minFurrowCount * 8 > 5)
                    minFurrowCount++;

                int furrowCount = UnityEngine.Random.Range(minFurrowCount, maxFurrowCount + 1);
                furrowWidths = new int[furrowCount + 1];

                List<int> remainingFurrowIndexs = new List<int>();
                for (int i = 0; i < furrowWidths.Length; i++)
                {
                    furrowWidths[i] = 1;
                    remainingFurrowIndexs.Add(i);
                }

                // The columns left after the inner roofs (3 each) and the starting width of 1 per
                // furrow are handed out one at a time at random. In the example that is 14 - 3 - 6
                // = 5 extra columns.
                for (int i = middleWidth - furrowWidths.Length - furrowCount * 3; i > 0; i--)
                {
                    if (remainingFurrowIndexs.Count == 0)
                    {
                        // ここにくることはないはず
                        Debug.LogWarning($"No more furrows to assign.");
                        break;
                    }

                    int selectedIndex = UnityEngine.Random.Range(0, remainingFurrowIndexs.Count);
                    int furrowIndex = remainingFurrowIndexs[selectedIndex];
                    furrowWidths[furrowIndex]++;
                    // A furrow that reaches 5 columns stops receiving more.
                    if (furrowWidths[furrowIndex] >= 5)
                        remainingFurrowIndexs.RemoveAt(selectedIndex);
                }
            }

            // 設置を開始
            {
                int furrowLeft = minX + 3;

                // 最初の溝
                int firstFurrowRight = furrowLeft + furrowWidths[0] - 1;
                int firstTopY = GetTopY(furrowLeft, firstFurrowRight);

                // The left roof sits 2 to 4 rows above the higher of its own top and the first
                // furrow's top.
                int firstInsRoofY = GetTopY(minX, minX + 2);
                firstInsRoofY = Mathf.Min(firstTopY, firstInsRoofY);
                firstInsRoofY -= UnityEngine.Random.Range(2, 5);
                InstallRoof(minX, minX + 2, firstInsRoofY);

                // 溝たちを設置
                for (int i = 0; i < furrowWidths.Length; i++)
                {
                    int furrowRight = furrowLeft + furrowWidths[i] - 1;
                    // The furrow keeps the current top of its columns; only the roofs beside it
                    // are lifted.
                    int topY = GetTopY(furrowLeft, furrowRight);
                    InstallFurrow(furrowLeft, furrowRight, topY);

                    // 次の位置
                    furrowLeft = furrowRight + 4;

                    // 中央屋根下
                    int middleLeft = furrowRight + 1;
                    // The three columns after each furrow form a roof; after the last furrow these
                    // are the final three columns, ending at maxX.
                    int middleRight = furrowRight + 3;

                    int middleTopY = GetTopY(middleLeft, middleRight);
                    middleTopY = Mathf.Min(middleTopY, topY);

                    // The roof is lifted above both neighbouring furrows: the one just placed and,
                    // unless this is the last, the next one, whose left edge furrowLeft already
                    // holds.
                    if (i < furrowWidths.Length - 1)
                    {
                        int nextFirstFurrowRight = furrowLeft + furrowWidths[i + 1] - 1;
                        int nextFirstTopY = GetTopY(furrowLeft, nextFirstFurrowRight);
                        middleTopY = Mathf.Min(middleTopY, nextFirstTopY);
                    }

                    // Lift of 2 to 4 rows above the highest of those tops.
                    middleTopY -= UnityEngine.Random.Range(2, 5);

                    InstallRoof(middleLeft, middleRight, middleTopY);
                }
            }
        }

        /// <summary>
        /// 屋根を設置する。
        /// </summary>
        static void InstallRoof(int left, int right, int topY)
        {
            // Fills each column from topY down to just above its old top with background and puts
            // corner tiles on the end columns of the top row, flipping the right one. It then
            // records topY + 1 as the column's new top.
            for (int x = left; x <= right; x++)
            {
                for (int y = topY; y < minYDic[x]; y++)
                {
                    if ((x == left || x == right) && y == topY)
                    {
                        if (x == right)
                            SetTile(0, x, y, roofCornerTile, tk2dTileFlags.FlipX);
                        else
                            SetTile(0, x, y, roofCornerTile);

                        continue;
                    }

                    SetTile(0, x, y, defaultBackStandTile);
                }

                minYDic[x] = topY + 1;
            }
        }

        /// <summary>
        /// 溝を設置する。
        /// </summary>
        static void InstallFurrow(int left, int right, int topY)
        {
            // Records the range for the step 5 pipes, then lays the upper deco pipe one row above
            // topY and fills down to the old top. It records topY as the top, so the pipe row is
            // minYDic - 1.
            furrowRanges.Add(new RangeI(left, right));

            for (int x = left; x <= right; x++)
            {
                SetTile(0, x, topY - 1, upperDecoPipeTile);

                for (int y = topY; y < minYDic[x]; y++)
                {
                    SetTile(0, x, y, defaultBackStandTile);
                }

                minYDic[x] = topY;
            }
        }

        /// <summary>
        /// left～right間でもっとも高い位置にある座標値を返す。
        /// </summary>
        static int GetTopY(int left, int right)
        {
            // "最上値"が低いほど、マップ内では高い位置にある。
            int topY = size.y;

            // Returns the smallest minYDic in left..right; an empty range returns size.y. Every
            // column in the range must have an entry, or the dictionary indexer throws.
            for (int x = left; x <= right; x++)
            {
                topY = Mathf.Min(topY, minYDic[x]);
            }

            return topY;
        }
        #endregion

        #region 装飾の手順：4. 天井の穴

        /// <summary>
        /// 装飾の手順：4. 天井の穴
        /// </summary>
        static void DecorateStep4_Punch()
        {
            // Filled here and read again by step 5 (pipes in holes) and step 8 (inside wires).
            punchRects.Clear();

            PointIList canDecorPoins = new PointIList();

            // 候補地点を絞り込み
            List<TileRow> barTiles = LodeRunner.Model.DB.FindTilesByEditorAttr(mapData.TilesetName, "Bar");
            // Bars with these editor attributes count as free cells, even though fixedTiles marks
            // bar cells as definite.
            barTiles.AddRange(LodeRunner.Model.DB.FindTilesByEditorAttr(mapData.TilesetName, "BarRU"));
            barTiles.AddRange(LodeRunner.Model.DB.FindTilesByEditorAttr(mapData.TilesetName, "BarLRU"));
            // Centres run from minX + 2 to maxX - 2, so the five-column window x - 2..x + 2 stays
            // inside the extents.
            for (int x = minX + 2; x < maxX - 1; x++)
            {
                // Within the window, only rows from the lowest top to the highest bottom are
                // taken, that is, rows lying inside all five columns.
                int topY = new int[] { minYDic[x - 2], minYDic[x - 1], minYDic[x], minYDic[x + 1], minYDic[x + 2] }.Max();
                int maxY = new int[] { maxYDic[x - 2], maxYDic[x - 1], maxYDic[x], maxYDic[x + 1], maxYDic[x + 2] }.Min();

                for (int y = topY; y < maxY + 1; y++)
                {
                    // A cell is a candidate if nothing was there originally or if it holds a bar.
                    if (!definiteTiles[x, y] || IsTileKind(1, x, y, barTiles))
                        canDecorPoins.Add(new PointI(x, y));
                }
            }

            for (int i = 0; i < canDecorPoins.Count; i++)
            {
                int pointX = canDecorPoins[i].x;
                int pointY = canDecorPoins[i].y;
                // A point stays only if the 2 x 3 block x..x + 1, y..y + 2 is all candidates. The
                // i-- keeps the index on the next point after a removal.
                if (!canDecorPoins.Contains(new PointI(pointX + 1, pointY)) ||
                    !canDecorPoins.Contains(new PointI(pointX, pointY + 1)) ||
                    !canDecorPoins.Contains(new PointI(pointX + 1, pointY + 1)) ||
                    !canDecorPoins.Contains(new PointI(pointX, pointY + 2)) ||
                    !canDecorPoins.Contains(new PointI(pointX + 1, pointY + 2)))
                {
                    canDecorPoins.RemoveAt(i);
                    i--;
                    continue;
                }
            }

            if (canDecorPoins.Count == 0)
                return;

            // 装飾する
            PointIList insideArea = new PointIList();

            // Each pass removes the selected point along with its neighbourhood, so the loop ends.
            while (canDecorPoins.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, canDecorPoins.Count);

                PointI selectedPoint = canDecorPoins[index];
                int right = selectedPoint.x + 4;
                int bottom = selectedPoint.y + 4;
                insideArea.Clear();

                // Scans up to four rows of up to four columns from the selected point. The first
                // non-candidate in a row narrows right for the rows below, and the row's last
                // valid point (held in leftEndPoint) is kept.
                for (int y = selectedPoint.y; y < bottom; y++)
                {
                    PointI leftEndPoint = INVALID_POS;
                    for (int x = selectedPoint.x; x < right; x++)
                    {
                        PointI point = new PointI(x, y);
                        if (!canDecorPoins.Contains(point))
                        {
                            // 候補外が見つかったので、ここまでを有効範囲とする
                            right = x;
                            break;
                        }
                        leftEndPoint = point;
                    }

                    // A row with no valid point ends the scan; the first row always has at least
                    // the selected point.
                    if (leftEndPoint == INVALID_POS)
                        break;

                    insideArea.Add(leftEndPoint);
                }

                index = UnityEngine.Random.Range(0, insideArea.Count);
                // One stored row end is picked and offset by (1, 2) to give the bottom-right
                // corner. Selecting (10, 5) with row ends (13, 5) and (12, 6), picking (12, 6)
                // gives the rect (10, 5)-(13, 8).
                PointI rightEndPoint = insideArea[index] + new PointI(1, 2);

                // 除外タイル削除
                for (int x = selectedPoint.x - 3; x < rightEndPoint.x + 3; x++)
                {
                    // Removes candidates from three columns and rows before the rect to two
                    // columns past its right and one row past its bottom, which keeps holes apart.
                    for (int y = selectedPoint.y - 3; y < rightEndPoint.y + 2; y++)
                    {
                        canDecorPoins.Remove(new PointI(x, y));
                    }
                }

                punchRects.Add(new RectI(selectedPoint, rightEndPoint));
            }

            // 穴を空けるぜ
            if (punchRects.Count == 0)
                return;

            // About a tenth of the holes are dropped after rounding: 7 or 14 holes lose one, 20
            // lose two.
            int punchRemoveCount = Mathf.RoundToInt(punchRects.Count * 0.1f);
            for (int i = 0; i < punchRemoveCount; i++)
            {
                int index = UnityEngine.Random.Range(0, punchRects.Count);
                punchRects.RemoveAt(index);
            }

            for (int i = 0; i < punchRects.Count; i++)
            {
                RectI rect = punchRects[i];
                // Bounds are inclusive. The top row gets the under-frame tile and the bottom row
                // the upper deco pipe, and the rows between are given a null name on layer 0.
                for (int x = rect.left; x < rect.right + 1; x++)
                {
                    for (int y = rect.top; y < rect.bottom + 1; y++)
                    {
                        if (y == rect.top)
                            SetTile(0, x, y, underDecoFrameTile);
                        else if (y == rect.bottom)
                            SetTile(0, x, y, upperDecoPipeTile);
                        else
                            SetTileName(0, x, y, null);
                    }
                }
            }
        }
        #endregion

        #region 装飾の手順：5. パイプ

        /// <summary>
        /// 装飾の手順：5. パイプ
        /// </summary>
        static void DecorateStep5_Pipe()
        {
            // Outer wall pipes come first, then pipes in the furrows and ceiling holes.
            DecorateStep5_1();
            DecorateStep5_2();
        }

        static void DecorateStep5_1()
        {
            // Starts one column outside each edge and searches inward: direction 1 from the left,
            // -1 from the right.
            DecorateStep5_1_1(minX - 1, 1);
            DecorateStep5_1_1(maxX + 1, -1);
        }

        /// <summary>
        /// Traces one outer wall row by row and passes each run of free cells beside it to
        /// DecorateStep5_1_2.
        /// </summary>
        static void DecorateStep5_1_1(int searchX, int searchDir)
        {
            PointIList points = new PointIList();
            // Rows run from the top of the edge column down to size.y - 3.
            for (int y = minYDic[searchX + searchDir]; y < size.y - 2; y++)
            {
                // searchX moves inward while the next cell is empty on layer 0 and unmarked,
                // stopping just outside the first filled cell. It is not reset between rows, so
                // the traced wall never moves back outward.
                for (; searchX > -1 && searchX < size.x && IsTileEmpty(0, searchX + searchDir, y) && !definiteTiles[searchX + searchDir, y]; searchX += searchDir)
                {
                }

                // An under-frame end tile at the wall splits the rows into separate runs.
                if (IsTileKind(0, searchX + searchDir, y, underDecoFrameEndTile))
                {
                    if (points.Count > 0)
                    {
                        DecorateStep5_1_2(points, searchDir);
                        points.Clear();
                    }
                }
                else
                {
                    // Every other row adds the free cell just outside the wall.
                    points.Add(new PointI(searchX, y));
                }
            }

            if (points.Count > 0)
            {
                DecorateStep5_1_2(points, searchDir);
            }
        }

        /// <summary>
        /// Chooses which of a run's points get pipes and splits them into vertical segments for
        /// DecorateStep5_1_3.
        /// </summary>
        static void DecorateStep5_1_2(PointIList points, int searchDir)
        {
            int i = 0;
            bool decor = true;
            // Indices of the points chosen for pipes: runs of 3 to 5 consecutive points, separated
            // by skips of 1 or 2.
            List<int> decorIndexs = new List<int>();
            int decorEndIndex = 0;
            while (i < points.Count - 1)
            {
                if (decor)
                {
                    // The run is trimmed to what remains, and the loop stops if fewer than three
                    // points are left.
                    int decorWidth = Mathf.Min(points.Count - i, UnityEngine.Random.Range(3, 6));
                    if (decorWidth < 3)
                        break;

                    for (int j = 0; j < decorWidth; j++)
                    {
                        decorIndexs.Add(i + j);
                    }

                    i += decorWidth;

                    decorEndIndex = i - 1;
                    decor = false;
                }
                else
                {
                    i += UnityEngine.Random.Range(1, 3);
                    decor = true;
                }
            }

            if (decorIndexs.Count == 0)
                return;

            // A random shift applied to every chosen index that keeps the last one inside the
            // list. With 10 points and decorEndIndex 6, the shift is 0 to 3.
            int decorBeginIndex = UnityEngine.Random.Range(0, points.Count - decorEndIndex);
            // One flag per chosen index plus one, each true with a 40% chance, with at least one
            // forced true. A true flag moves a segment one column outward from the wall.
            bool[] elbows = new bool[decorIndexs.Count + 1];
            int elbowCount = 0;
            for (int j = 0; j < elbows.Length; j++)
            {
                elbows[j] = Melvezo.RandomEx.Probability(0.4f);
                if (elbows[j])
                    elbowCount++;
            }

            if (elbowCount == 0)
                elbows[UnityEngine.Random.Range(0, elbows.Length)] = true;

            int parallelBeginIndex = decorBeginIndex + decorIndexs[0];

            // 設置開始！
            int serialBeginIndex = parallelBeginIndex;
            // Splits the chosen points into vertical segments wherever the next point is more than
            // one row below the current one; chosen rows 10-12 and 14-16 make two segments.
            for (int j = 1; j < decorIndexs.Count; j++)
            {
                int indexIndex = decorBeginIndex + decorIndexs[j];
                if (points[serialBeginIndex].y + 1 < points[indexIndex].y)
                {
                    // 設置
                    DecorateStep5_1_3(points, parallelBeginIndex, serialBeginIndex, searchDir, elbows[j] ? -searchDir : 0);

                    // The finished segment used the flag at j, and the next segment starts at this
                    // point.
                    parallelBeginIndex = indexIndex;
                    serialBeginIndex = indexIndex;
                }
                else
                {
                    serialBeginIndex = indexIndex;
                }
            }

            // 最後の配置
            DecorateStep5_1_3(points, parallelBeginIndex, serialBeginIndex, searchDir, elbows.Last() ? -searchDir : 0);
        }

        /// <summary>
        /// Draws one vertical segment at the first point's x plus offset, facing the wall on the
        /// side given by searchDir. Where a point's x differs from the pipe column, the ends turn
        /// toward it with elbows and horizontal runs.
        /// </summary>
        static void DecorateStep5_1_3(PointIList points, int beginIndex, int endIndex, int searchDir, int offset)
        {
            int decorX = points[beginIndex].x + offset;

            for (int i = beginIndex; i < endIndex + 1; i++)
            {
                PointI decorPoint = points[i];
                tk2dTileFlags flag = searchDir == 1 ? tk2dTileFlags.None : tk2dTileFlags.FlipX;

                // The attached variant is used where the cell on the wall side is filled in either
                // layer.
                bool containsSide = !IsTileEmpty(0, decorX + searchDir, decorPoint.y) || !IsTileEmpty(1, decorX + searchDir, decorPoint.y);

                if (i == beginIndex)
                {
                    // When the gameplay cell above the first point is filled, the segment
                    // continues one row up as a straight pipe instead of starting with an elbow;
                    // layer 0 at y - 1 is written only if it is empty.
                    if (!IsTileEmpty(1, decorX, decorPoint.y - 1))
                    {
                        // ハシゴに接地するのを回避
                        if (IsTileEmpty(0, decorX, decorPoint.y - 1))
                            SetTile(0, decorX, decorPoint.y - 1, containsSide ? pipeV_AttachTile : pipeVTile, flag);
                        SetTile(0, decorX, decorPoint.y, containsSide ? pipeV_AttachTile : pipeVTile, flag);
                    }
                    else
                    {
                        // Otherwise the segment starts with an elbow and, if the point lies beside
                        // the pipe column, a horizontal run toward it.
                        SetTile(0, decorX, decorPoint.y, pipeElbowTile, flag);
                        if (decorPoint.x > decorX)
                        {
                            // 右へ進む
                            DecorateStep5_1_4(decorX + 1, decorPoint.x, decorPoint.y);
                        }
                        else if (decorPoint.x < decorX)
                        {
                            // 左へ進む
                            DecorateStep5_1_4(decorPoint.x, decorX - 1, decorPoint.y);
                        }
                    }
                }
                else if (i == endIndex)
                {
                    // The last point gets the elbow flipped vertically and the same horizontal
                    // run; a one-point segment takes only the first branch.
                    SetTile(0, decorX, decorPoint.y, pipeElbowTile, flag | tk2dTileFlags.FlipY);
                    if (decorPoint.x > decorX)
                    {
                        // 右へ進む
                        DecorateStep5_1_4(decorX + 1, decorPoint.x, decorPoint.y);
                    }
                    else if (decorPoint.x < decorX)
                    {
                        // 左へ進む
                        DecorateStep5_1_4(decorPoint.x, decorX - 1, decorPoint.y);
                    }
                }
                else
                {
                    SetTile(0, decorX, decorPoint.y, containsSide ? pipeV_AttachTile : pipeVTile, flag);
                }
            }
        }

        /// <summary>
        /// Lays a horizontal pipe over beginX..endX on row y. The attached variant is used where
        /// the cell above is filled on layer 0 by anything but a frame tile, or filled on layer 1
        /// (&amp;&amp; binds before ||).
        /// </summary>
        static void DecorateStep5_1_4(int beginX, int endX, int y)
        {
            for (int x = beginX; x < endX + 1; x++)
            {
                bool containsBottom =
                    !IsTileEmpty(0, x, y - 1) &&
                    !IsTileKind(0, x, y - 1, underDecoFrameTile) &&
                    !IsTileKind(0, x, y - 1, underDecoFrameEndTile) ||
                    !IsTileEmpty(1, x, y - 1);
                SetTile(0, x, y, containsBottom ? pipeH_AttachTile : pipeHTile);
            }
        }

        static void DecorateStep5_2()
        {
            // Areas from furrows and holes are collected into one list, 15-30% of them are dropped
            // at random, and the rest are drawn.
            List<RectI> pipeAreas = new List<RectI>();
            DecorateStep5_2_1(pipeAreas);
            DecorateStep5_2_2(pipeAreas);

            // With 10 areas the float range is 1.5 to 3, which rounds to 2 or 3 removals.
            int removeCount = Mathf.RoundToInt(UnityEngine.Random.Range((float)pipeAreas.Count * 0.15f, (float)pipeAreas.Count * 0.3f));
            for (int i = 0; i < removeCount; i++)
            {
                int index = UnityEngine.Random.Range(0, pipeAreas.Count);
                pipeAreas.RemoveAt(index);
            }

            DecorateStep5_2_3(pipeAreas);
        }

        /// <summary>
        /// 溝パイプサイズを求める。
        /// </summary>
        static void DecorateStep5_2_1(List<RectI> pipeAreas)
        {
            for (int i = 0; i < furrowRanges.Count; i++)
            {
                RangeI furrowRange = furrowRanges[i];

                // Inner width that a side pipe may borrow a column from; the left side uses it
                // first.
                int emptyWidth = furrowRange.Width - 1;

                // After InstallFurrow the column top is the furrow's topY, so this is the upper
                // deco pipe row.
                int furrowBottomY = minYDic[furrowRange.min] - 1;
                // Tops of the roof columns on each side of the furrow.
                int leftSurfaceY = minYDic[furrowRange.min - 1];
                int rightSurfaceY = minYDic[furrowRange.max + 1];

                bool doLeft = true;
                bool doRight = true;

                // A one-column furrow gets a pipe on one side only, chosen by coin toss.
                if (furrowRange.min == furrowRange.max)
                {
                    doLeft = Melvezo.RandomEx.CoinToss();
                    doRight = !doLeft;
                }

                // The area runs from the roof's top row down to the pipe row and is skipped when
                // those rows are the same. Half the time, when the inner width allows, it spans
                // one extra inner column.
                if (doLeft && leftSurfaceY != furrowBottomY)
                {
                    int overWidth = Melvezo.RandomEx.Probability(0.5f) && emptyWidth > 0 ? 1 : 0;
                    pipeAreas.Add(new RectI(new PointI(furrowRange.min, leftSurfaceY), new PointI(furrowRange.min + overWidth, furrowBottomY)));

                    if (overWidth > 0)
                        emptyWidth--;
                }

                if (doRight && rightSurfaceY != furrowBottomY)
                {
                    int overWidth = Melvezo.RandomEx.Probability(0.5f) && emptyWidth > 0 ? 1 : 0;
                    pipeAreas.Add(new RectI(new PointI(furrowRange.max - overWidth, rightSurfaceY), new PointI(furrowRange.max, furrowBottomY)));
                }
            }
        }

        /// <summary>
        /// 天井の穴パイプサイズを求める。
        /// </summary>
        static void DecorateStep5_2_2(List<RectI> pipeAreas)
        {
            // Hole areas run from the row under the hole's top frame to its bottom pipe row, with
            // a 40% chance of one extra inner column on each side.
            for (int i = 0; i < punchRects.Count; i++)
            {
                RectI punchRect = punchRects[i];

                bool doLeft = true;
                bool doRight = true;

                // 穴が1マスなら片方だけ
                if (punchRect.Width == 1)
                {
                    // A hole whose Width is 1 gets a pipe on one random side only.
                    int side = UnityEngine.Random.Range(0, 2);
                    doLeft = (side == 0);
                    doRight = (side == 1);
                }


                int emptyWidth = punchRect.Width - 1;

                if (doLeft)
                {
                    int overWidth = Melvezo.RandomEx.Probability(0.4f) && emptyWidth > 0 ? 1 : 0;
                    pipeAreas.Add(new RectI(punchRect.left, punchRect.top + 1, punchRect.left + overWidth, punchRect.bottom));

                    if (overWidth > 0)
                        emptyWidth--;
                }

                if (doRight)
                {
                    int overWidth = Melvezo.RandomEx.Probability(0.4f) && emptyWidth > 0 ? 1 : 0;
                    pipeAreas.Add(new RectI(punchRect.right - overWidth, punchRect.top + 1, punchRect.right, punchRect.bottom));
                }
            }
        }

        /// <summary>
        /// パイプサイズからパイプを設置する。
        /// </summary>
        static void DecorateStep5_2_3(List<RectI> pipeAreas)
        {
            for (int i = 0; i < pipeAreas.Count; i++)
            {
                RectI pipeRect = pipeAreas[i];

                // The int Range excludes the bottom, so the horizontal pipe row is never the
                // area's last row.
                int innerPipeY = UnityEngine.Random.Range(pipeRect.top, pipeRect.bottom);

                // A side counts as connected when the cell beyond it is filled on layer 0 by
                // anything but a pipe or roof corner, or on layer 1 by anything but a bar or
                // ladder.
                bool leftConected = !IsTileEmpty(0, pipeRect.left - 1, innerPipeY) && !IsTileKind(0, pipeRect.left - 1, innerPipeY, pipeElbowTile) && !IsTileKind(0, pipeRect.left - 1, innerPipeY, pipeVTile) && !IsTileKind(0, pipeRect.left - 1, innerPipeY, pipeV_AttachTile) && !IsTileKind(0, pipeRect.left - 1, innerPipeY, roofCornerTile) ||
                    !IsTileEmpty(1, pipeRect.left - 1, innerPipeY) && !IsTileKind(1, pipeRect.left - 1, innerPipeY, alphaTiles);

                bool rightConected = !IsTileEmpty(0, pipeRect.right + 1, innerPipeY) && !IsTileKind(0, pipeRect.right + 1, innerPipeY, pipeElbowTile) && !IsTileKind(0, pipeRect.right + 1, innerPipeY, pipeVTile) && !IsTileKind(0, pipeRect.right + 1, innerPipeY, pipeV_AttachTile) && !IsTileKind(0, pipeRect.right + 1, innerPipeY, roofCornerTile) ||
                    !IsTileEmpty(1, pipeRect.right + 1, innerPipeY) && !IsTileKind(1, pipeRect.right + 1, innerPipeY, alphaTiles);


                // 横配管を設置
                for (int x = 0; x < pipeRect.Width; x++)
                {
                    // The run starts at left when the left side is connected, and one column
                    // further right otherwise.
                    int side = leftConected ? 0 : 1;
                    SetTile(0, pipeRect.left + x + side, innerPipeY, pipeHTile);
                }

                // 縦配管を設置
                int vertLeft = leftConected ? pipeRect.right : pipeRect.left;
                // The vertical pipe goes on the side opposite the connection: right when the left
                // is connected, otherwise left. It is drawn after the run, so its elbow replaces
                // any horizontal tile at that spot.
                for (int y = innerPipeY; y < pipeRect.bottom + 1; y++)
                {
                    if (y == innerPipeY)
                    {
                        // 角
                        bool flipX = leftConected && rightConected ? Melvezo.RandomEx.CoinToss() : leftConected;
                        // The elbow is flipped when only the left side is connected, and by coin
                        // toss when both are.
                        SetTile(0, vertLeft, y, pipeElbowTile, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
                    }
                    else if (y == pipeRect.bottom)
                    {
                        // 上部装飾パイプに付着したパイプ
                        SetTile(0, vertLeft, y, pipeV_UppderDecoPipeTile);
                    }
                    else
                    {
                        // 通常のパイプ

                        bool attachLeft =
                            !IsTileEmpty(0, vertLeft - 1, y) && !IsTileKind(0, vertLeft - 1, y, pipeElbowTile) && !IsTileKind(0, vertLeft - 1, y, pipeVTile) && !IsTileKind(0, vertLeft - 1, y, pipeV_AttachTile) && !IsTileKind(0, vertLeft - 1, y, roofCornerTile);
                        // Middle pieces use the attached variant next to a filled neighbour that
                        // is not a pipe or roof corner. They are flipped when only the left
                        // neighbour qualifies, and at random when both do.
                        bool attachRight =
                            !IsTileEmpty(0, vertLeft + 1, y) && !IsTileKind(0, vertLeft + 1, y, pipeElbowTile) && !IsTileKind(0, vertLeft + 1, y, pipeVTile) && !IsTileKind(0, vertLeft + 1, y, pipeV_AttachTile) && !IsTileKind(0, vertLeft + 1, y, roofCornerTile);
                        bool attachHoriz = attachLeft || attachRight;

                        bool flipX = false;
                        if (attachHoriz)
                        {
                            if (attachLeft && attachRight)
                                flipX = Melvezo.RandomEx.CoinToss();
                            else if (attachLeft)
                                flipX = true;
                        }
                        SetTile(0, vertLeft, y, attachHoriz ? pipeV_AttachTile : pipeVTile, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
                    }
                }
            }
        }
        #endregion

        #region 装飾の手順：6. 内壁装飾

        /// <summary>
        /// 装飾の手順：6. 内壁装飾
        /// </summary>
        static void DecorateStep6_Interior()
        {
            // Fans go first; window candidates need a plain background cell, so cells already
            // holding a fan are skipped.
            DecorateStep6_Fan();
            DecorateStep6_Window();
        }

        /// <summary>
        /// 装飾の手順：□_1 窓設置
        /// </summary>
        static void DecorateStep6_Window()
        {
            PointIList candidateList = new PointIList();

            // 設置できる場所を絞り込む
            for (int x = minX + 1; x < maxX; x++)
            {
                int minY = minYDic[x];
                int maxY = maxYDic[x];

                // Candidates are unmarked background cells above the column's bottom, with
                // background or brick on both sides and brick or solid directly below.
                for (int y = minY; y < maxY; y++)
                {
                    // 確定情報があるとダメ
                    if (definiteTiles[x, y])
                        continue;

                    // 周辺の条件
                    if (!IsTileKind(0, x, y, defaultBackStandTile))
                        continue;

                    if (!IsTileKind(0, x - 1, y, defaultBackStandTile) && !IsTileKind(1, x - 1, y, brickTiles))
                        continue;

                    if (!IsTileKind(0, x + 1, y, defaultBackStandTile) && !IsTileKind(1, x + 1, y, brickTiles))
                        continue;

                    // 下方向から支えられているかどうか
                    if (!IsTileKind(1, x, y + 1, brickTiles) && !IsTileKind(1, x, y + 1, solidTiles))
                        continue;

                    candidateList.Add(new PointI(x, y));
                }
            }

            if (candidateList.Count == 0)
                return;

            List<RectI> installRects = new List<RectI>();

            // 窓を設置できるかどうか調べつつ設置位置を確定する
            while (candidateList.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, candidateList.Count);

                PointI selectedPoint = candidateList[index];
                PointI rightPoint = selectedPoint.NextRight;

                // A window takes the selected cell and its right neighbour, or the left neighbour
                // if only that one is a candidate, or else just the one cell.
                if (!candidateList.Contains(rightPoint))
                {
                    if (candidateList.Contains(selectedPoint.NextLeft))
                    {
                        rightPoint = selectedPoint;
                        selectedPoint = selectedPoint.NextLeft;
                    }
                    else
                    {
                        rightPoint = selectedPoint;
                    }
                }

                // 設置不可能になった場所を除外
                for (int x = selectedPoint.x - 1; x < rightPoint.x + 2; x++)
                {
                    // Clears the same row from one column before the window to one after it,
                    // selected point included, so windows stay a column apart and the loop ends.
                    candidateList.Remove(new PointI(x, selectedPoint.y));
                }

                installRects.Add(new RectI(selectedPoint, rightPoint));
            }

            // 設置する数を減らす
            int removeCount = Mathf.RoundToInt(UnityEngine.Random.Range((float)installRects.Count * 0.4f, (float)installRects.Count * 0.55f));
            // About 40-55% of the windows are then dropped at random.
            for (int i = 0; i < removeCount; i++)
            {
                int index = UnityEngine.Random.Range(0, installRects.Count);
                installRects.RemoveAt(index);
            }

            // 設置する
            for (int i = 0; i < installRects.Count; i++)
            {
                RectI rect = installRects[i];

                for (int x = rect.left; x < rect.right + 1; x++)
                {
                    // Each window spans left..right on the rect's top row.
                    SetTile(0, x, rect.top, windowTile);
                }
            }
        }

        /// <summary>
        /// 装飾の手順：□_1 換気扇設置
        /// </summary>
        static void DecorateStep6_Fan()
        {
            PointIList canDecorPoins = new PointIList();

            // 設置できる場所を絞り込む
            for (int x = minX + 1; x < maxX; x++)
            {
                int minY = minYDic[x];
                int maxY = maxYDic[x];

                for (int y = minY; y < maxY; y++)
                {
                    // A start point is an installable cell whose upper neighbour is not
                    // installable and which has a non-installable cell on at least one side.
                    if (IsFanInstallable(x, y))
                    {
                        if (!IsFanInstallable(x, y - 1) &&
                            (!IsFanInstallable(x - 1, y) ||
                            !IsFanInstallable(x + 1, y)))
                        {
                            canDecorPoins.Add(new PointI(x, y));
                        }
                    }
                }
            }


            if (canDecorPoins.Count == 0)
                return;

            PointIList installPoints = new PointIList();

            // 換気扇を設置できるかどうか調べつつ設置位置を確定する
            while (canDecorPoins.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, canDecorPoins.Count);
                PointI selectedPoint = canDecorPoins[index];

                // 設置不可能になった場所を除外
                for (int x = selectedPoint.x - 1; x <= selectedPoint.x + 1; x++)
                {
                    // Removing x - 1..x + 1 on the row, selected point included, keeps fans a
                    // column apart and ends the loop.
                    canDecorPoins.Remove(new PointI(x, selectedPoint.y));
                }

                installPoints.Add(selectedPoint);
            }


            // 設置する数を減らす
            int maxCount = Mathf.Min(Mathf.RoundToInt(UnityEngine.Random.Range((float)installPoints.Count * 0.75f, (float)installPoints.Count * 0.85f)), installPoints.Count - 2);
            // Drops 75-85% of the points but never leaves fewer than two. With 10 points, 8 are
            // removed; with 3 points, the cap of 1 applies; with 2 or fewer, none are removed.
            for (int i = 0; i < maxCount; i++)
            {
                int index = UnityEngine.Random.Range(0, installPoints.Count);
                installPoints.RemoveAt(index);
            }


            // 設置する
            for (int i = 0; i < installPoints.Count; i++)
            {
                SetTile(0, installPoints[i], fanTile);
            }
        }

        /// <summary>
        /// 換気扇が設置可能かどうか。
        /// </summary>
        static bool IsFanInstallable(int x, int y)
        {
            // 確定情報があるとダメ
            if (definiteTiles[x, y])
                return false;

            // 自身
            if (!IsTileKind(0, x, y, defaultBackStandTile) || IsTileKind(1, x, y, alphaTiles))
                return false;

            // 横方向1マス
            if (!IsTileKind(0, x - 1, y, defaultBackStandTile) && !IsTileKind(1, x - 1, y, brickTiles))
                return false;

            if (!IsTileKind(0, x + 1, y, defaultBackStandTile) && !IsTileKind(1, x + 1, y, brickTiles))
                return false;

            // 下方向
            if (IsTileKind(1, x, y + 1, brickTiles) || IsTileKind(1, x, y + 1, solidTiles) || IsTileKind(1, x, y + 1, ladderTiles))
                return false;

            // Installable means: unmarked; plain background on layer 0 with no bar or ladder on
            // layer 1; background or brick on both sides; and nothing brick, solid or ladder
            // directly below.
            return true;
        }
        #endregion

        #region 装飾の手順：7. 警報ランプ設置

        /// <summary>
        /// 装飾の手順：7. 警報ランプ設置
        /// </summary>
        static void DecorateStep7_Alarm()
        {
            // Alarm lamps hang under ceilings: a candidate cell and the cell below it must be
            // unmarked, and the gameplay cell above must be brick or solid.
            PointIList canDecorPoins = new PointIList();

            // 設置可能場所を絞り込む
            for (int x = minX; x < maxX + 1; x++)
            {
                int minY = minYDic[x];
                int maxY = maxYDic[x];

                // y stops one row above the column's bottom, so y + 1 stays within the column.
                for (int y = minY; y < maxY; y++)
                {
                    // 自身
                    if (definiteTiles[x, y] || definiteTiles[x, y + 1])
                        continue;

                    // 上方向
                    if (!IsTileKind(1, x, y - 1, brickTiles) && !IsTileKind(1, x, y - 1, solidTiles))
                        continue;

                    canDecorPoins.Add(new PointI(x, y));
                }
            }

            if (canDecorPoins.Count == 0)
                return;

            PointIList installPoints = new PointIList();

            // 警報ランプを設置できるかどうか調べつつ設置位置を確定する
            while (canDecorPoins.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, canDecorPoins.Count);
                PointI selectedPoint = canDecorPoins[index];
                canDecorPoins.RemoveAt(index);

                // 設置不可能になった場所を除外
                for (int i = canDecorPoins.Count - 1; i > -1; i--)
                {
                    // Every remaining candidate closer than 5 tiles in straight-line distance is
                    // dropped; iterating backward keeps the indices valid while removing.
                    if (Vector2.Distance(selectedPoint.ToVector2(), canDecorPoins[i].ToVector2()) < 5)
                    {
                        canDecorPoins.RemoveAt(i);
                    }
                }

                installPoints.Add(selectedPoint);
            }

            // 設置する
            for (int i = 0; i < installPoints.Count; i++)
            {
                // Lamps go on layer 2, so the layer 0 background stays in place.
                SetTile(2, installPoints[i], alarmLampTile);
            }
        }
        #endregion

        #region 装飾の手順：8. 古代ワイヤー設置

        /// <summary>
        /// 装飾の手順：8. 古代ワイヤー設置
        /// </summary>
        static void DecorateStep8_Wire()
        {
            // Parallel lists: installRects[i] is the area for installWires[i]. Both are filled by
            // the two searches and trimmed together.
            List<RectI> installRects = new List<RectI>();
            List<WireSet> installWires = new List<WireSet>();

            DecorateStep8_1(installRects, installWires);
            DecorateStep8_2(installRects, installWires);
            DecorateStep8_3(installRects, installWires);
        }

        /// <summary>
        /// 溝ワイヤー設置
        /// </summary>
        static void DecorateStep8_1(List<RectI> installRects, List<WireSet> installWires)
        {
            // Scans for runs of adjacent columns whose row just above the top holds the upper deco
            // pipe, or a vertical pipe joined to it.
            PointI firstPoint = INVALID_POS;
            PointI lastPoint = INVALID_POS;
            int totalWireCount = 0;
            for (int x = minX; x < maxX + 1; x++)
            {
                // パイプ装飾を探す
                int y = minYDic[x] - 1;
                bool upper = IsTileKind(0, x, y, upperDecoPipeTile);
                bool uppderHorizontal = IsTileKind(0, x, y, pipeV_UppderDecoPipeTile);

                if (upper || uppderHorizontal)
                {
                    // パイプが見つかった。
                    PointI point = new PointI(x, y);

                    if (firstPoint == INVALID_POS)
                        firstPoint = point;

                    lastPoint = point;

                    // Counts the columns where a pipe already comes down into the run.
                    totalWireCount += uppderHorizontal ? 1 : 0;

                    continue;
                }

                // A run ends at the first column without such a pipe, and it gets a wire area only
                // if fewer than two pipes join it.
                if (firstPoint != INVALID_POS)
                {
                    if (totalWireCount < 2)
                    {
                        // ここに設置
                        int rectTopY = Mathf.Max(minYDic[firstPoint.x - 1], minYDic[lastPoint.x + 1]) - 1;
                        // The area spans the run's columns, from one row above the lower of the
                        // two neighbouring column tops down to the pipe row.
                        int rectBottomY = minYDic[firstPoint.x] - 1;

                        RectI rect = new RectI(firstPoint.x, rectTopY, lastPoint.x, rectBottomY);

                        // A null result means no furrow wire set fits, and the run is skipped.
                        WireSet installableWireSet = GetInstallableWireSet(false, rect);
                        if (installableWireSet != null)
                        {
                            installRects.Add(rect);
                            installWires.Add(installableWireSet);
                        }
                    }

                    // リセットだいす
                    firstPoint = INVALID_POS;
                    lastPoint = INVALID_POS;
                    totalWireCount = 0;
                }
            }
        }

        /// <summary>
        /// 天井穴ワイヤー設置
        /// </summary>
        static void DecorateStep8_2(List<RectI> installRects, List<WireSet> installWires)
        {
            for (int i = 0; i < punchRects.Count; i++)
            {
                RectI rect = punchRects[i];

                bool decor = true;
                // Holes of more than three columns (Width + 1) always get a wire. Smaller ones get
                // one only if few pipes end on their bottom row: fewer than two for three columns,
                // none for two or fewer.
                if (rect.Width + 1 > 3)
                {
                    decor = true;
                }
                else
                {
                    int pipeCount = 0;

                    for (int x = rect.left; x < rect.right + 1; x++)
                    {
                        if (IsTileKind(0, x, rect.bottom, pipeV_UppderDecoPipeTile))
                            pipeCount++;
                    }

                    if (rect.Width + 1 > 2)
                        decor = pipeCount < 2;
                    else
                        decor = pipeCount == 0;
                }

                if (!decor)
                    continue;

                WireSet installableWireSet = GetInstallableWireSet(true, rect);
                if (installableWireSet != null)
                {
                    installRects.Add(rect);
                    installWires.Add(installableWireSet);
                }
            }
        }

        /// <summary>
        /// ワイヤー設置
        /// </summary>
        static void DecorateStep8_3(List<RectI> installRects, List<WireSet> installWires)
        {
            // 10本以下にする
            int totalWireCount = 0;
            // Whole wire sets are removed at random until at most 10 wires remain, keeping the two
            // lists aligned.
            for (int i = 0; i < installWires.Count; i++)
            {
                totalWireCount += installWires[i].wires.Count;
            }

            while (totalWireCount > 10)
            {
                int index = UnityEngine.Random.Range(0, installWires.Count);
                int removeWireCount = installWires[index].wires.Count;

                installRects.RemoveAt(index);
                installWires.RemoveAt(index);
                totalWireCount -= removeWireCount;
            }

            // 装飾する
            mapData.CustomObjects.Clear();
            // Custom objects already in the map were cleared just before this loop, so afterwards
            // the list holds only these wires.
            for (int i = 0; i < installRects.Count; i++)
            {
                RectI rect = installRects[i];
                WireSet wireSet = installWires[i];

                InstallWire(rect, wireSet);
            }
        }

        /// <summary>
        /// ワイヤー設置。
        /// </summary>
        static void InstallWire(RectI rect, WireSet wireSet)
        {
            // Each wire becomes one KeyData custom object with the Wire prefab, skin wire1, the
            // wire's animation, position and scale, plus a #MapPos tag.
            for (int i = 0; i < wireSet.wires.Count; i++)
            {
                WireInfo wireInfo = wireSet.wires[i];

                KeyData keyData = new KeyData();
                keyData.IsntanceName = "Wire";
                keyData.PrefabName = "CustomObject/Wire";

                keyData.AddKey("SkeletonAnimation.initialSkinName");
                keyData.Set("SkeletonAnimation.initialSkinName", "wire1");

                keyData.AddKey("SkeletonAnimation.AnimationName");
                keyData.Set("SkeletonAnimation.AnimationName", wireInfo.animationName);

                // Position of the rect's top-left tile relative to tile (0, size.y - 1), shifted
                // by the wire's own offset.
                Vector3 localPos = Coordinates.TileToWorld(rect.left, rect.top, 0) - Coordinates.TileToWorld(0, size.y - 1, 0) + wireInfo.offset;

                keyData.AddKey("Transform.localPosition");
                keyData.Set("Transform.localPosition", Melvezo.ConvertEx.ToString(localPos));

                keyData.AddKey("Transform.localScale");
                keyData.Set("Transform.localScale", Melvezo.ConvertEx.ToString(wireInfo.scale));

                // The same relative position, converted by WorldToMap, is stored as the #MapPos
                // tag.
                Vector2 mapPos = WorldToMap(localPos);
                keyData.AddTagKey("#MapPos", Melvezo.ConvertEx.ToString(mapPos));

                mapData.CustomObjects.Add(keyData);
            }
        }

        /// <summary>
        /// ワールド座標からマップ座標に変換。
        /// </summary>
        static Vector2 WorldToMap(Vector3 worldPos)
        {
            // With size.y 20, 20 * 64 * 0.01 = 12.8 is subtracted, so (0.96, -1.28) becomes (0.96,
            // -14.08) and maps to (2, 22).
            worldPos.y -= size.y * 64 * 0.01f;
            return new Vector2(worldPos.x / 0.48f,
                              -worldPos.y / 0.64f);
        }

        /// <summary>
        /// Picks at random among the inside or furrow sets that fit the rect, or returns null when
        /// none fits.
        /// </summary>
        static WireSet GetInstallableWireSet(bool isInside, RectI rect)
        {
            List<WireSet> wireSets = isInside ? insideWireSets : furrowWireSets;

            // 設置可能かどうか
            List<WireSet> installableWireSets = new List<WireSet>();
            for (int i = 0; i < wireSets.Count; i++)
            {
                WireSet wireSet = wireSets[i];

                // A set must match the rect's column count (Width + 1) exactly and be no taller
                // than Height + 1.
                if (wireSet.size.x != rect.Width + 1)
                    continue;

                if (wireSet.size.y > rect.Height + 1)
                    continue;


                // マップのタイルを見る
                bool enableInstall = true;
                for (int j = 0; j < wireSet.occupyTiles.Count; j++)
                {
                    PointI occupy = wireSet.occupyTiles[j];
                    // Occupied offsets go right from rect.left and up from rect.top (y decreases).
                    // Each such cell must lie on the map and hold background, a roof corner or
                    // melted brick on layer 0.
                    int sx = rect.left + occupy.x;
                    int sy = rect.top - occupy.y;


                    if (sx < 0 || sx > size.x - 1 ||
                        sy < 0 || sy > size.y - 1 ||
                        !IsTileKind(0, sx, sy, defaultBackStandTile) &&
                        !IsTileKind(0, sx, sy, roofCornerTile) &&
                        !IsTileKind(0, sx, sy, meltedBrickTile))
                    {
                        enableInstall = false;
                        break;
                    }
                }

                if (enableInstall)
                    installableWireSets.Add(wireSet);
            }

            if (installableWireSets.Count == 0)
                return null;

            // 設置可能ならランダムに抽選して返却
            int randomIndex = UnityEngine.Random.Range(0, installableWireSets.Count);
            return installableWireSets[randomIndex];
        }
        #endregion

        #region 子関数

        /// <summary>
        /// マップデータをセットする。
        /// </summary>
        static void SetMapData(MapData mapData_)
        {
            // Must come first, because every lookup below reads TilesetName from this static
            // field.
            StageDecorator.mapData = mapData_;
            size = mapData_.Size;
            // IsTileKind treats a null row as no match, while SetTile reads TileName and so needs
            // a non-null row.
            defaultBackStandTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "DefaultBackStand");
            meltedBrickTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "MeltedBrick");
            brickTiles = LodeRunner.Model.DB.FindTiles(mapData.TilesetName, BlockType.Brick);
            solidTiles = LodeRunner.Model.DB.FindTiles(mapData.TilesetName, BlockType.Solid);
            ladderTiles = LodeRunner.Model.DB.FindTiles(mapData.TilesetName, BlockType.Ladder);
            // alphaTiles is bars plus ladders. Steps 2 and 5 treat cells holding them like empty
            // ones when cutting columns or testing connections.
            alphaTiles = new List<TileRow>();
            alphaTiles.AddRange(LodeRunner.Model.DB.FindTiles(mapData.TilesetName, BlockType.Bar));
            alphaTiles.AddRange(ladderTiles);
            // Any of these block types on layer 1 marks a cell as definite in UpdateDefiniteTiles.
            fixedTiles = FindTilesByBlocks(BlockType.Brick, BlockType.Solid, BlockType.UDDoorSwitch, BlockType.LRDoorSwitch, BlockType.BigGoldSwitch, BlockType.PortalIn, BlockType.PortalOut, BlockType.Swapper, BlockType.Bar, BlockType.Ladder);
            underDecoFrameTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "UnderDecoFrame");
            underDecoFrameEndTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "UnderDecoFrameEnd");
            upperDecoPipeTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "UpperDecoPipe");
            roofCornerTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "RoofCorner");
            windowTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "Window");
            fanTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "Fan");
            alarmLampTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "AlarmLamp");
            pipeVTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeV");
            pipeHTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeH");
            pipeV_AttachTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeV_Attach");
            pipeH_AttachTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeH_Attach");
            pipeElbowTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeElbow");
            pipeV_UppderDecoPipeTile = LodeRunner.Model.DB.FindTileByEditorAttr(mapData.TilesetName, "PipeV_UpperDecoPipe");
        }

        /// <summary>
        /// 「ここは揺るぎない」している場所のリストを更新。
        /// </summary>
        static void UpdateDefiniteTiles()
        {
            // Resizes the grid to the map before marking.
            definiteTiles.SetSize(mapData.Size);

            for (int x = 0; x < size.x; x++)
            {
                for (int y = 0; y < size.y; y++)
                {
                    PointI pos = new PointI(x, y);
                    // A cell is marked when layer 0 has any non-empty name or layer 1 holds one of
                    // the fixedTiles.
                    if (!Melvezo.StringExtMethod.IsNullOrEmpty(mapData.GetTileName(0, pos)) || IsTileKind(1, x, y, fixedTiles))
                        definiteTiles[pos] = true;
                    else
                        definiteTiles[pos] = false;
                }
            }

            // The extents are derived from the marks just set.
            AnalyzeMap();
        }

        /// <summary>
        /// マップ分析。
        /// </summary>
        static void AnalyzeMap()
        {
            // Start values lie outside the map, so the first marked column sets both; with no
            // marked cell they stay at size.x + 1 and -1.
            minX = size.x + 1;
            maxX = -1;
            minYDic.Clear();
            maxYDic.Clear();

            for (int x = 0; x < size.x; x++)
            {
                int minYForX = -1;
                int maxYForX = -1;

                for (int y = 0; y < size.y; y++)
                {
                    // For each column, minYForX keeps the first (topmost) marked row and maxYForX
                    // the last.
                    if (definiteTiles[x, y])
                    {
                        if (x < minX)
                            minX = x;

                        if (x > maxX)
                            maxX = x;

                        // 断定タイルが見つかった
                        // マップが0から配置されているという前提での最小値取得
                        if (minYForX == -1)
                            minYForX = y;

                        if (y > maxYForX)
                            maxYForX = y;
                    }
                }

                // xに対し最小・最大が見つかったので格納
                if (minYForX != -1)
                    minYDic.Add(x, minYForX);
                if (maxYForX != -1)
                    maxYDic.Add(x, maxYForX);
            }

            // Columns between minX and maxX with no marked cell get their extents from their
            // neighbours.
            bool searchContinue = false;
            int searchXBegin = -1;

            // 空白補完
            for (int x = minX + 1; x <= maxX; x++)
            {
                if (!minYDic.ContainsKey(x) || !maxYDic.ContainsKey(x))
                {
                    // minY or maxYが存在しない
                    if (!searchContinue)
                    {
                        // 空白開始
                        searchContinue = true;
                        // searchXBegin is the last column with extents before the gap.
                        searchXBegin = x - 1;
                    }
                }
                else if (searchContinue)
                {
                    // 空白終了
                    searchContinue = false;
                    // The gap uses the overlap of its neighbours' ranges: the larger top and the
                    // smaller bottom.
                    int gapMinY = Mathf.Max(minYDic[searchXBegin], minYDic[x]);
                    int gapMaxY = Mathf.Min(maxYDic[searchXBegin], maxYDic[x]);

                    // With no overlap, the two values are swapped and pulled one row inward, and
                    // both neighbours are stretched to reach that band. Left 2..5 and right 8..12
                    // give 6..7; the left becomes 2..7 and the right 6..12.
                    if (gapMinY > gapMaxY)
                    {
                        Swap(ref gapMinY, ref gapMaxY);
                        gapMinY++;
                        if (gapMinY < gapMaxY)
                            gapMaxY--;

                        minYDic[searchXBegin] = Mathf.Min(gapMinY, minYDic[searchXBegin]);
                        maxYDic[searchXBegin] = Mathf.Max(gapMaxY, maxYDic[searchXBegin]);
                        minYDic[x] = Mathf.Min(gapMinY, minYDic[x]);
                        maxYDic[x] = Mathf.Max(gapMaxY, maxYDic[x]);
                    }

                    // 代入
                    for (int i = searchXBegin + 1; i < x; i++)
                    {
                        // Add is used because gap columns have no entry yet.
                        minYDic.Add(i, gapMinY);
                        maxYDic.Add(i, gapMaxY);
                    }
                }
            }
        }

        /// <summary>
        /// 値を入れ替える。
        /// </summary>
        static void Swap(ref int a, ref int b)
        {
            int temp = a;
            a = b;
            b = temp;
        }

        /// <summary>
        /// tilesに問い合わせる。
        /// </summary>
        static bool IsTileKind(string tileName, List<TileRow> tiles)
        {
            // A null name never matches; otherwise the name is compared with each row's TileName
            // in turn.
            if (tileName == null)
                return false;

            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i].TileName == tileName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// tilesに問い合わせる。
        /// </summary>
        static bool IsTileKind(int layer, int x, int y, List<TileRow> tiles)
        {
            // Off-map positions never match a list.
            if (!IsValidPosition(x, y))
                return false;

            string tileName = mapData.GetTileName(layer, new PointI(x, y));
            return IsTileKind(tileName, tiles);
        }

        /// <summary>
        /// tilesに問い合わせる。
        /// </summary>
        static bool IsTileKind(int layer, PointI pos, List<TileRow> tiles)
        {
            return IsTileKind(layer, pos.x, pos.y, tiles);
        }

        /// <summary>
        /// tileに問い合わせる。
        /// </summary>
        static bool IsTileKind(int layer, int x, int y, TileRow tile)
        {
            // A null row never matches.
            if (tile == null)
                return false;

            string tileName = mapData.GetTileName(layer, new PointI(x, y));
            return tileName == tile.TileName;
        }

        /// <summary>
        /// tileに問い合わせる。
        /// </summary>
        static bool IsTileKind(int layer, PointI pos, TileRow tile)
        {
            return IsTileKind(layer, pos.x, pos.y, tile);
        }

        /// <summary>
        /// タイルが空かどうか
        /// </summary>
        static bool IsTileEmpty(int layer, int x, int y)
        {
            // Off-map cells count as empty, and only a null name counts as empty here.
            if (!IsValidPosition(x, y))
                return true;

            string tileName = mapData.GetTileName(layer, new PointI(x, y));
            return tileName == null;
        }

        /// <summary>
        /// blockTypesでタイル行を探す
        /// </summary>
        static List<TileRow> FindTilesByBlocks(params BlockType[] blockTypes)
        {
            List<TileRow> tiles = new List<TileRow>();

            foreach (var blockType in blockTypes)
            {
                // Rows are concatenated in the order the block types are given.
                tiles.AddRange(LodeRunner.Model.DB.FindTiles(mapData.TilesetName, blockType));
            }

            return tiles;
        }

        /// <summary>
        /// タイルを置く。
        /// </summary>
        static void SetTile(int layer, PointI pos, TileRow tile, tk2dTileFlags flag = tk2dTileFlags.None)
        {
            // tile must not be null, since its TileName is read directly.
            SetTileName(layer, pos.x, pos.y, tile.TileName, flag);
        }

        /// <summary>
        /// タイルを置く。
        /// </summary>
        static void SetTile(int layer, int x, int y, TileRow tile, tk2dTileFlags flag = tk2dTileFlags.None)
        {
            // tile must not be null, since its TileName is read directly.
            SetTileName(layer, x, y, tile.TileName, flag);
        }

        /// <summary>
        /// タイルを置く。
        /// </summary>
        static void SetTileName(int layer, int x, int y, string tileName, tk2dTileFlags flag = tk2dTileFlags.None)
        {
            // Every write goes through MapDataUtility.SetTile on the current static map; step 4
            // passes a null name here for the cells inside a hole.
            MapDataUtility.SetTile(mapData, layer, new PointI(x, y), tileName, flag);
        }

        /// <summary>
        /// 座標が有効かどうか。
        /// </summary>
        static bool IsValidPosition(int x, int y)
        {
            if (x < 0 || x > size.x - 1)
                return false;

            if (y < 0 || y > size.y - 1)
                return false;

            return true;
        }

        /// <summary>
        /// 装飾の縁よりも内側にあるかどうか。
        /// </summary>
        static bool IsInside(PointI pos)
        {
            return IsInside(pos.x, pos.y);
        }

        /// <summary>
        /// 装飾の縁よりも内側にあるかどうか。
        /// </summary>
        static bool IsInside(int x, int y)
        {
            // Inside means within minX..maxX and between the column's top and bottom rows
            // inclusive. x must have extents, because minYDic is indexed directly.
            if (x < minX || x > maxX)
                return false;

            if (y < minYDic[x] || y > maxYDic[x])
                return false;

            return true;
        }
        #endregion
    }
}
