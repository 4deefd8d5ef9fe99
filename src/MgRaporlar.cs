/*
 * Builds four report views: class occupancy, receivables aging per parent, attendance over a date
 * range, and a child-by-allergen matrix with menu clashes for the next seven days. Each public
 * method takes the app and page context and queries data through app.Listele, Say, Topla or raw
 * SQL on app.Db. It builds object[] rows whose cell order must match the column list passed to
 * Ui.Tablo, and returns a vertical stack of stat tiles, cards and tips. Row-click handlers index a
 * list kept in the same order as the rows, so the list and the rows must stay aligned. Sayi
 * formats counts and Yas collects one parent's aging buckets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MinikGunce;

/// <summary>Raporlar masası: doluluk, yaşlandırma, devam, alerji matrisi.</summary>
public static class MgRaporlar
{
    /// <summary>
    /// Formats integer counts with the invariant culture, so table cells do not depend on the
    /// machine's current culture.
    /// </summary>
    private static string Sayi(long x) => x.ToString(Inv);

    /// <summary>Sınıf bazında doluluk.</summary>
    public static object Doluluk(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        (string dBas, _) = Mg.Donem(app);
        var satirlar = new List<object[]>();
        // Rows are built in this order, and the row-click handler opens siniflar[i], so this list
        // and satirlar must stay index-aligned.
        var siniflar = app.Listele("sinif", new CY.Veri.Kosul { ["aktif"] = 1 }, "yas_min_ay ASC");
        // Running totals across classes for the stat tiles; topBek holds only class-bound waiting
        // children, and class-less ones are added later.
        long topK = 0, topA = 0, topBek = 0;
        foreach (var sinif in siniflar)
        {
            long sinifId = sinif.Id;
            var cocuklar = app.Listele("cocuk", new CY.Veri.Kosul
            {
                ["sinif_id"] = sinifId,
                ["kayit_durumu"] = "aktif",
            });
            long? min = sinif.TamVeyaNull("yas_min_ay");
            long? max = sinif.TamVeyaNull("yas_max_ay");
            // Counts active children whose age at term start falls outside the class range; a null
            // bound leaves that side open, and a child with no computable age is not counted.
            // Example: range 24–36 months, child aged 40 months at term start, counted.
            int yasDisi = cocuklar.Count(c =>
            {
                int? ay = Mg.YasAy(c["dogum_tarihi"], dBas);
                if (ay is null)
                {
                    return false;
                }
                return (min is not null && ay < min)
                       || (max is not null && ay > max);
            });
            // Waiting-list and pre-registration counts are shown per class but do not enter the
            // occupancy ratio, which uses only active children.
            int bekleme = app.Say("cocuk", new CY.Veri.Kosul
            {
                ["sinif_id"] = sinifId,
                ["kayit_durumu"] = "bekleme_listesi",
            });
            int onKayit = app.Say("cocuk", new CY.Veri.Kosul
            {
                ["sinif_id"] = sinifId,
                ["kayit_durumu"] = "on_kayit",
            });
            long kap = sinif.Tam("kapasite");
            // Occupancy percentage to one decimal, with 0 for zero capacity to avoid dividing by
            // zero. Example: 17 of 20 gives 85.0 and a yellow badge; 20 of 20 gives 100 and a red
            // one; 16 of 20 gives 80 and a green one.
            decimal oran = kap != 0
                ? Mg.Yuvarla((decimal)cocuklar.Count / kap * 100, 1)
                : 0m;
            topK += kap;
            topA += cocuklar.Count;
            topBek += bekleme;
            // Ten cells in the same order as the ten columns below. Free places are clamped at
            // zero, so 23 children in a class of 20 show 0 rather than -3.
            satirlar.Add(new object[]
            {
                sinif.Metin("ad"),
                app.Goster("sinif", "kurum_birimi", sinif["kurum_birimi"]),
                sinif.Metin("yas_min_ay") + "–" + sinif.Metin("yas_max_ay") + " ay",
                Sayi(kap),
                Sayi(cocuklar.Count),
                Ui.Rozet("%" + Tr.SayiKisa(oran),
                    oran >= 100 ? "kirmizi" : oran >= 85 ? "sari" : "yesil", true),
                Sayi(Math.Max(0, kap - cocuklar.Count)),
                Sayi(bekleme),
                Sayi(onKayit),
                yasDisi <= 0 ? (object)"0" : Ui.Rozet(Sayi(yasDisi), "kirmizi", true),
            });
        }
        // Waiting children with no class (null class id) belong to no row; they are added only to
        // the waiting-list tile total and its note.
        int sinifsizBekleme = app.Say("cocuk", new CY.Veri.Kosul
        {
            ["kayit_durumu"] = "bekleme_listesi",
            ["sinif_id"] = null,
        });
        // Active free-of-charge contracts, compared in the tile with the expected quota.
        int ucKont = app.Say("sozlesme", new CY.Veri.Kosul
        {
            ["burs"] = "ucretsiz",
            ["durum"] = "aktif",
        });
        // Quota percentage from the sector setting, with 3 passed as the fallback value.
        decimal kontOran = app.SektorAyarOndalik("ucretsiz_kontenjan", 3m);
        // Expected free places are rounded up: 50 active children at 3% gives 1.5, so 2. The tile
        // turns orange while the actual count is below this.
        long beklenen = (long)Math.Ceiling(topA * kontOran / 100m);
        var izgara = Ui.DengeliIzgara(new System.Windows.UIElement[]
            {
                Ui.Istatistik("Toplam kapasite", Sayi(topK), "kep", "mavi"),
                Ui.Istatistik("Aktif çocuk", Sayi(topA), "gulumse", "yesil",
                    alt: topK != 0
                        ? "Doluluk %" + Tr.SayiKisa(Mg.Yuvarla((decimal)topA / topK * 100, 1))
                        : null),
                Ui.Istatistik("Bekleme listesi", Sayi(topBek + sinifsizBekleme), "saat", "sari",
                    alt: sinifsizBekleme != 0 ? Sayi(sinifsizBekleme) + " çocuk sınıf seçilmeden bekliyor" : null),
                Ui.Istatistik("Ücretsiz öğrenci", Sayi(ucKont) + " / " + Sayi(beklenen), "kalp",
                    ucKont < beklenen ? "turuncu" : "yesil",
                    "Kontenjan: aktif çocukların %" + Tr.SayiKisa(kontOran)),
            }, 4, 16, 220);
        // Column order here defines the meaning of each cell added in the loop above.
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Sınıf", genislik: "1.3*"),
                new TabloSutunu("Birim", genislik: "1.8*"),
                new TabloSutunu("Yaş aralığı"),
                new TabloSutunu("Kapasite", sayi: true),
                new TabloSutunu("Aktif", sayi: true),
                new TabloSutunu("Doluluk"),
                new TabloSutunu("Boş", sayi: true),
                new TabloSutunu("Bekleme", sayi: true),
                new TabloSutunu("Ön kayıt", sayi: true),
                new TabloSutunu("Yaş dışı"),
            },
            satirlar,
            null,
            i => Gezgin.Ac("sinif", siniflar[i].Id),
            "Aktif sınıf yok.",
            false);
        // The tip states the reference date used for the out-of-range age count.
        return Ui.Dikey(16, izgara,
            Ui.Kart(tablo, "Sınıf bazında doluluk"),
            Ui.Ipucu("Yaş dışı: dönem başındaki (" + Tr.TarihBicim(dBas)
                     + ") yaşı sınıf aralığının dışında kalan aktif çocuk sayısı."));
    }

    /// <summary>Alacakların yaşlandırma tablosu.</summary>
    public static object Yaslandirma(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        // Today is the reference for days overdue in every bucket.
        string bugun = Tr.Bugun();

        // Veli başına gecikme gününe göre paket.
        var paket = new Dictionary<long, Yas>();
        // Only open or partly paid installments with a remaining balance count, and the remaining
        // amount (kalan) is summed, not the original amount.
        var taksitler = app.Db.Satirlar(
            "SELECT `veli_id`, `vade_tarihi`, `kalan` FROM `taksit` "
            + "WHERE `durum` IN ('acik','kismi') AND `kalan` > 0");
        foreach (var t in taksitler)
        {
            long veliId = t.Tam("veli_id");
            // A parent's bucket is created on first sight, so every parent with any open balance
            // gets exactly one row.
            if (!paket.TryGetValue(veliId, out var p))
            {
                paket[veliId] = p = new Yas();
            }
            // Days from due date to today; zero or less means not yet due. Boundaries are
            // inclusive on the upper side: 30 days goes to G30, 31 to G60, 91 to G90p.
            int gun = Tr.GunFarki(Mg.Gun(t["vade_tarihi"]), bugun);
            decimal k = t.Ondalik("kalan");
            if (gun <= 0)
            {
                p.Gelmemis += k;
            }
            else if (gun <= 30)
            {
                p.G30 += k;
            }
            else if (gun <= 60)
            {
                p.G60 += k;
            }
            else if (gun <= 90)
            {
                p.G90 += k;
            }
            else
            {
                p.G90p += k;
            }
        }
        // Parents are sorted by overdue total (not-yet-due amounts excluded), largest first. The
        // row click uses sirali[i].Key, so this order is the row order.
        var sirali = paket.OrderByDescending(kv => kv.Value.Geciken).ToList();

        // Bolds a money value for the footer row.
        static object Para(decimal x) => Ui.Kalin(Tr.ParaBicim(x));

        // The footer totals are summed from the same per-parent buckets, so they always equal the
        // column sums of the rows.
        var toplam = new Yas();
        var satirlar = new List<object[]>();
        foreach (var (veliId, p) in sirali)
        {
            toplam.Gelmemis += p.Gelmemis;
            toplam.G30 += p.G30;
            toplam.G60 += p.G60;
            toplam.G90 += p.G90;
            toplam.G90p += p.G90p;
            satirlar.Add(new object[]
            {
                app.GorunumAdi("veli", veliId),
                Tr.ParaBicim(p.Gelmemis),
                Tr.ParaBicim(p.G30),
                Tr.ParaBicim(p.G60),
                Tr.ParaBicim(p.G90),
                Tr.ParaBicim(p.G90p),
                MgArayuz.RenkliYazi(Tr.ParaBicim(p.Geciken), p.Geciken > 0 ? "DangerBrush" : null, true),
            });
        }

        // Bu ay tahsil edilebilir / edilen.
        string basTar = Tr.AyBasi();
        string sonTar = Tr.AySonu();
        // Sums the full amount (tutar, not kalan) of installments due within this month's first
        // and last day inclusive, paid ones included, giving the amount collectible this month.
        decimal buAy = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`), 0) FROM `taksit` "
            + "WHERE `durum` IN ('acik','kismi','odendi') "
            + "AND `vade_tarihi` >= ? AND `vade_tarihi` <= ?", basTar, sonTar);
        decimal tahBu = app.Topla("tahsilat", "tutar", new CY.Veri.Kosul
        {
            ["tarih >="] = ":ay_basi",
        });

        // The collection ratio is shown only when something falls due this month. Collections are
        // not tied to this month's installments, so the ratio can exceed 100.
        var izgara = Ui.Izgara(new System.Windows.UIElement[]
            {
                Ui.Istatistik("Vadesi geçen toplam", Tr.ParaBicim(toplam.Geciken), "uyari", "kirmizi"),
                Ui.Istatistik("Bu ay vadesi gelen", Tr.ParaBicim(buAy), "takvim", "mavi"),
                Ui.Istatistik("Bu ay tahsilat", Tr.ParaBicim(tahBu), "para", "yesil",
                    alt: buAy > 0 ? "Oran %" + Tr.SayiKisa(Mg.Yuvarla(tahBu / buAy * 100, 1)) : null),
            }, 3, 16, 200);
        // Seven columns matching the seven row cells, plus a footer row built from the totals.
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Veli", genislik: "2*"),
                new TabloSutunu("Vadesi gelmemiş", sayi: true, genislik: "*"),
                new TabloSutunu("1–30 gün", sayi: true, genislik: "*"),
                new TabloSutunu("31–60 gün", sayi: true, genislik: "*"),
                new TabloSutunu("61–90 gün", sayi: true, genislik: "*"),
                new TabloSutunu("90+ gün", sayi: true, genislik: "*"),
                new TabloSutunu("Geciken", sayi: true, genislik: "*"),
            },
            satirlar,
            new object[]
            {
                Ui.Kalin("Toplam"), Para(toplam.Gelmemis), Para(toplam.G30), Para(toplam.G60),
                Para(toplam.G90), Para(toplam.G90p), Para(toplam.Geciken),
            },
            i => Gezgin.Ac("veli", sirali[i].Key),
            "Açık alacak yok.",
            true);
        return Ui.Dikey(16, izgara,
            Ui.Kart(tablo, "Veli bazında alacak yaşlandırma"));
    }

    /// <summary>Devam çizelgesi — e-Okul yoklamasının Gunce karşılığı.</summary>
    public static object Devam(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        // The date range comes from the page parameters bas and bit. A missing or unparsable value
        // falls back to the first day of the month and today.
        string bas = Alan.TarihCoz(Mg.S(b.Al("bas"))) ?? Tr.AyBasi();
        string bit = Alan.TarihCoz(Mg.S(b.Al("bit"))) ?? Tr.Bugun();
        // A reversed range is swapped instead of rejected; the dates are compared as strings,
        // ordinally.
        if (string.CompareOrdinal(bit, bas) < 0)
        {
            (bas, bit) = (bit, bas);
        }

        // When the class condition contains sinif_id, the SQL gets a third placeholder bound to
        // the teacher's class (0 if none). The argument count must match the placeholders: two, or
        // three.
        var sinifKosul = Mg.SinifKosul(app);
        bool sinifVar = sinifKosul.Var("sinif_id");

        // Dönem, çocuk başına durum sayımı — bir kere.
        string sql = "SELECT `cocuk_id`, `durum`, `veli_bildirdi`, COUNT(*) AS `n` FROM `yoklama` "
                     + "WHERE `tarih` >= ? AND `tarih` <= ?"
                     + (sinifVar ? " AND `sinif_id` = ?" : string.Empty)
                     + " GROUP BY `cocuk_id`, `durum`, `veli_bildirdi`";
        // Per child, a map from attendance status to its count over the period.
        var paket = new Dictionary<long, Dictionary<string, long>>();
        var tablo = sinifVar
            ? app.Db.Satirlar(sql, bas, bit, Mg.OgretmenSinif(app) ?? 0)
            : app.Db.Satirlar(sql, bas, bit);
        foreach (var t in tablo)
        {
            long cocukId = t.Tam("cocuk_id");
            if (!paket.TryGetValue(cocukId, out var d))
            {
                // The five keys are pre-seeded so the direct lookups below never throw. Statuses
                // outside this set are still added through TryGetValue.
                paket[cocukId] = d = new Dictionary<string, long>
                {
                    ["geldi"] = 0, ["gelmedi"] = 0, ["izinli"] = 0, ["raporlu"] = 0, ["habersiz"] = 0,
                };
            }
            string durum = t.Metin("durum");
            // Grouping also splits by veli_bildirdi, so one status can arrive in several rows;
            // adding merges them.
            d[durum] = (d.TryGetValue(durum, out long v) ? v : 0) + t.Tam("n");
            // Absences without a parent notice are also counted in habersiz, so habersiz is a
            // subset of gelmedi, not a separate status.
            if (durum == "gelmedi" && Cevir.Bos(t["veli_bildirdi"]))
            {
                d["habersiz"] += t.Tam("n");
            }
        }

        // Children who are on leave or have left are included too, so their attendance in the
        // period still appears; the class condition is combined with the status filter.
        var cocuklar = app.Listele("cocuk",
            new CY.Veri.Kosul { ["kayit_durumu"] = new[] { "aktif", "izinli", "ayrildi" } } + sinifKosul,
            "sinif_id ASC, ad ASC");
        // Children in row order, used by the row click, because children without records are
        // skipped and do not line up with cocuklar.
        var gosterilen = new List<CY.Veri.Kayit>();
        var satirlar = new List<object[]>();
        foreach (var c in cocuklar)
        {
            if (!paket.TryGetValue(c.Id, out var d))
            {
                continue; // Dönemde hiç yoklaması olmayanı liste doldurmasın.
            }
            // The rate is days present over all recorded days, with habersiz left out because it
            // is already inside gelmedi. Example: 18 present, 2 absent gives 90.0 and green; 15 of
            // 20 gives 75 and yellow.
            long toplam = d["geldi"] + d["gelmedi"] + d["izinli"] + d["raporlu"];
            decimal oran = toplam != 0 ? Mg.Yuvarla((decimal)d["geldi"] / toplam * 100, 1) : 0m;
            gosterilen.Add(c);
            satirlar.Add(new object[]
            {
                c.Metin("ad") + " " + c.Metin("soyad"),
                Cevir.Bos(c["sinif_id"]) ? "—" : app.GorunumAdi("sinif", c.Tam("sinif_id")),
                Sayi(d["geldi"]),
                Sayi(d["gelmedi"]),
                Sayi(d["izinli"]),
                Sayi(d["raporlu"]),
                d["habersiz"] == 0 ? (object)"0" : Ui.Rozet(Sayi(d["habersiz"]), "kirmizi", true),
                Ui.Rozet("%" + Tr.SayiKisa(oran), oran >= 90 ? "yesil" : oran >= 75 ? "sari" : "kirmizi", true),
                Cevir.Bos(c["e_okul_kayitli"]) ? "—" : "İşlendi",
            });
        }
        // The date pickers are prefilled with the range in effect, which may be the fallback or
        // swapped range.
        var basGirdi = Ui.Tarih(deger: Mg.TarihNesnesi(bas));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(deger: Mg.TarihNesnesi(bit));
        bitGirdi.Width = 150;
        // Writes the picked dates back to the page parameters, keeping the current value where a
        // picker is empty, then calls b.Yenile so the method runs again and reads them at the top.
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            b.Parametreler["bas"] = basGirdi.Deger is { } x ? Mg.TarihMetni(x) : bas;
            b.Parametreler["bit"] = bitGirdi.Deger is { } y ? Mg.TarihMetni(y) : bit;
            b.Yenile();
        });
        var etiket = Ui.Yazi("Dönem");
        etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // Label, pickers and button wrap onto new lines when narrow, each with the same right and
        // vertical margin.
        var sarma = new System.Windows.Controls.WrapPanel();
        foreach (var oge in new System.Windows.UIElement[] { etiket, basGirdi, bitGirdi, goster })
        {
            if (oge is System.Windows.FrameworkElement f)
            {
                f.Margin = new System.Windows.Thickness(0, 4, 10, 4);
            }
            sarma.Children.Add(oge);
        }
        // Nine columns matching the nine cells built per child.
        var cizelge = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Çocuk", genislik: "1.6*"),
                new TabloSutunu("Sınıf", genislik: "1.2*"),
                new TabloSutunu("Geldi", sayi: true),
                new TabloSutunu("Gelmedi", sayi: true),
                new TabloSutunu("İzinli", sayi: true),
                new TabloSutunu("Raporlu", sayi: true),
                new TabloSutunu("Habersiz"),
                new TabloSutunu("Devam"),
                new TabloSutunu("e-Okul"),
            },
            satirlar,
            null,
            i => Gezgin.Ac("cocuk", gosterilen[i].Id),
            "Bu dönemde yoklama kaydı yok.",
            true);
        return Ui.Dikey(16,
            Ui.Kart(sarma),
            Ui.Kart(cizelge, Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit) + " devam çizelgesi"),
            Ui.Ipucu("MEB birimindeki çocukların devamsızlığı e-Okul’a elle işlenir; "
                     + "liste yazdırılıp denetim dosyasına konabilir."));
    }

    /// <summary>Çocuk × alerjen matrisi + önümüzdeki 7 günün çakışmaları.</summary>
    public static object Alerji(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        var sinifKosul = Mg.SinifKosul(app);
        // Only active children with at least one listed allergy; the row click indexes this
        // filtered list.
        var cocuklar = app.Listele("cocuk",
            new CY.Veri.Kosul { ["kayit_durumu"] = "aktif" } + sinifKosul,
            "sinif_id ASC, ad ASC")
            .Where(c => Mg.Liste(c["alerjiler"]).Count > 0).ToList();
        // The matrix columns are the union of all listed allergen codes, in first-seen order and
        // without duplicates.
        var kolonlar = new List<string>();
        foreach (var c in cocuklar)
        {
            foreach (string a in Mg.Liste(c["alerjiler"]))
            {
                if (!kolonlar.Contains(a))
                {
                    kolonlar.Add(a);
                }
            }
        }
        var satirlar = new List<object[]>();
        foreach (var c in cocuklar)
        {
            // Each row holds name, class, one cell per allergen column, then the note: 2 +
            // kolonlar.Count + 1 cells, matching sutunlar.
            var secili = Mg.Liste(c["alerjiler"]);
            var hucreler = new List<object>
            {
                c.Metin("ad") + " " + c.Metin("soyad"),
                Cevir.Bos(c["sinif_id"]) ? "—" : app.GorunumAdi("sinif", c.Tam("sinif_id")),
            };
            foreach (string k in kolonlar)
            {
                hucreler.Add(secili.Contains(k) ? (object)MgArayuz.RenkliYazi("●", "DangerBrush", true) : string.Empty);
            }
            // Diet and allergy notes are joined by a space, and Trim drops it when either note is
            // empty.
            hucreler.Add((Mg.S(c["diyet_notu"]) + " " + Mg.S(c["alerji_notu"])).Trim());
            satirlar.Add(hucreler.ToArray());
        }
        var sutunlar = new List<TabloSutunu>
        {
            new("Çocuk"),
            new("Sınıf"),
        };
        // Column headers show the display name of each allergen code, in the same order as the row
        // cells.
        sutunlar.AddRange(kolonlar.Select(a => new TabloSutunu(Mg.AlerjiAdi(a))));
        sutunlar.Add(new TabloSutunu("Diyet / not", false, "*", 220, true));
        var matris = Ui.Kart(
            Ui.Tablo(
                sutunlar,
                satirlar,
                null,
                i => Gezgin.Ac("cocuk", cocuklar[i].Id),
                "Alerjisi kayıtlı aktif çocuk yok.",
                true),
            "Çocuk × alerjen matrisi");

        // Önümüzdeki 7 günün menü çakışmaları — MenuCakisma'yı tekrar yürütelim.
        long? sinifId = sinifKosul.Var("sinif_id") ? Mg.OgretmenSinif(app) ?? -1 : null;
        // sinifId above is null when there is no class condition; otherwise it is the teacher's
        // class, or -1 when there is none.
        var ileri = new List<object[]>();
        // Covers today (j = 0) through six days ahead.
        for (int j = 0; j < 7; j++)
        {
            string tarih = Tr.TarihEkle(Tr.Bugun(), j, "day");
            var gun = Mg.MenuGun(app, tarih);
            // Adds one row per clash entry; a day with no clashes adds nothing.
            foreach (var cakisma in Mg.MenuCakisma(app, gun, sinifId).Values)
            {
                // Lunch and breakfast are joined by a separator, and the trim strips a dangling
                // one. Example: lunch "Çorba", empty breakfast gives "Çorba · ", which trims to
                // "Çorba".
                string menu = (Mg.S(gun?["ogle"]) + " · " + Mg.S(gun?["kahvalti"])).Trim(' ', '·');
                ileri.Add(new object[]
                {
                    Tr.TarihBicim(tarih) + " " + Tr.GunAdi(Tr.IsoGun(Mg.TarihNesnesi(tarih))),
                    Tr.Kisalt(menu, 60),
                    cakisma.Cocuk.Metin("ad") + " " + cakisma.Cocuk.Metin("soyad"),
                    MgArayuz.AlerjiRozetleri(string.Join(",", cakisma.Ortak), "kirmizi", Mg.AlerjenAdi),
                });
            }
        }
        // No row-click handler is passed, so the clash rows do not navigate anywhere.
        var cakismaKarti = Ui.Kart(
            Ui.Tablo(
                new[]
                {
                    new TabloSutunu("Gün"),
                    new TabloSutunu("Menü", genislik: "2*"),
                    new TabloSutunu("Çocuk"),
                    new TabloSutunu("Çakışan alerjen"),
                },
                ileri,
                null,
                null,
                "Önümüzdeki 7 günün menüsünde çakışma yok.",
                true),
            "Önümüzdeki 7 gün menü çakışmaları");
        return Ui.Dikey(16, matris, cakismaKarti);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Aging buckets for one parent: Gelmemis is not yet due; G30, G60 and G90 hold 1–30, 31–60 and
    /// 61–90 days overdue; G90p holds more than 90 days.
    /// </summary>
    private sealed class Yas
    {
        public decimal Gelmemis;
        public decimal G30;
        public decimal G60;
        public decimal G90;
        public decimal G90p;

        /// <summary>
        /// The overdue total leaves out Gelmemis; it drives the sort order, the red highlight and
        /// the overdue tile.
        /// </summary>
        public decimal Geciken => G30 + G60 + G90 + G90p;
    }
}
