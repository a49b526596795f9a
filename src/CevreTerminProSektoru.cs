/*
 * Configures one sector module: the brand record, the login texts, and a long list of hooks passed
 * to a Davranis object, plus screen scenarios built from live data. Davranislar passes lambdas
 * keyed by table name, and by field name for computed and default values. The hooks cover virtual
 * fields, defaults, save and delete callbacks, list filters, detail extras and row colours. It
 * then registers dashboard panels, reports, documents, pages, a startup loader, demo data and
 * tests. Many lambdas go through the static helper Ct, so a table's row colour often recomputes
 * the value that its virtual field exposes.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>
/// ÇevreTermin Pro — çevre danışmanlık firmaları ve çevre görevlileri için müvekkil-tesis çalışma düzeni.
///
/// Tesis kartı, yasal terminler, EÇBS faaliyet raporları, konumlu saha ziyaretleri, uygunsuzluklar,
/// ölçüm analizleri, atık hareketleri, resmî belgeler ile hizmet bedeli tahakkuku ve tahsilat
/// kayıtlarının davranışları, satır renkleri, görünürlük koşulları, raporları, belgeleri ve sayfaları
/// burada tanımlanır.
/// </summary>
public sealed class CevreTerminProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry packs an icon key and a caption separated by a pipe.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "ÇevreTermin Pro",
        AsciiAd = "CevreTerminPro",
        UrunKodu = "CTP",
        Sektor = "Çevre Danışmanlık Firmaları ve Çevre Görevlileri",
        Slogan = "Tesis bazlı yasal takvim, EÇBS rapor takibi ve konumlu saha ziyareti",
        Renk = "#2f6b3f",
        Ikon = "yaprak",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "takvim|Tesis kartına göre yükümlülük önerisi ve 12 aylık yasal takvim",
            "gonder|EÇBS 15 geri sayımı ve aylık faaliyet raporu takibi",
            "konum|Konum doğrulamalı saha ziyareti, kontrol listesi ve tutanak",
            "kalkan|Ölçüm sınır aşımı, uygunsuzluk takibi ve tesis uyum puanı",
            "hesap|Hizmet bedeli toplu tahakkuku ve FIFO cari dağıtımı",
        },
    };

    public override string GirisBasligi => "Yasal terminler, EÇBS raporları ve saha ziyaretleri tek ekranda.";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Yeşilvadi Çevre Danışmanlık Ltd. Şti.";
    /// <summary>
    /// The demo firm name is the same one shown as the example in FirmaOrnegi.
    /// </summary>
    public override string? DemoFirmaAdi => "Yeşilvadi Çevre Danışmanlık Ltd. Şti.";

    /// <summary>
    /// Save hooks receive the record, eski, app and kalemler, and only the tahakkuk before-save
    /// hook forwards kalemler onward.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ── tesis hiyerarşisi: cari müvekkil firma → tesis; çevre görevlisi firma bakiyesini görmez ──
        d.Sanal("musteri_firma", "bakiye", (k, app) => Ct.Rol(app) == "cevre_gorevlisi" ? null : (object?)Ct.FirmaBakiye(app, k.Id));
        // Firms are filtered on their own id column, while tahakkuk and tahsilat pass
        // musteri_firma_id to the same helper.
        d.ListeKosul("musteri_firma", app => Ct.KosulFirma(app, "id"));
        d.DetayEk("musteri_firma", CtArayuz.FirmaOzeti);

        // Score and colour call Ct.Uyum separately, so one row evaluates it twice.
        d.Sanal("tesis", "uyum_puani", (k, app) => Ct.Uyum(app, k.Id).Puan);
        d.Sanal("tesis", "uyum_rengi", (k, app) => Ct.Uyum(app, k.Id).Renk);
        d.KaydetOnce("tesis", (t, eski, app, kalemler) => Ct.TesisOnce(t, eski, app));
        // The same UyumTemizle call also runs after uygunsuzluk and atik_hareket saves, so saves
        // in all three tables reach it.
        d.KaydetSonra("tesis", (t, eski, app, kalemler) => Ct.UyumTemizle());
        d.ListeKosul("tesis", app => Ct.KosulTesis(app, "id"));
        d.DetayEk("tesis", CtArayuz.TesisUyumu);
        // Inactive rows are grey first. Otherwise the stored uyum_rengi is used when present, with
        // Ct.Uyum computed only as a fallback, and only a red result is shown.
        d.SatirRengi("tesis", (k, app) => !k.Bool("aktif") ? Ct.Gri : (k.MetinVeyaNull("uyum_rengi") ?? Ct.Uyum(app, k.Id).Renk) == Ct.Kirmizi ? Ct.Kirmizi : null);

        // The default capacity comes from the sector setting azami_kapasite, or 12 when that is
        // unset.
        d.Varsayilan("personel", "azami_kapasite_puani", app => app.SektorAyar("azami_kapasite", 12));
        d.Sanal("personel", "kullanilan_kapasite", (k, app) => Ct.Kapasite(app, k.Id));
        d.Sanal("personel", "doluluk_yuzde", (k, app) => DolulukYuzde(k, app));
        d.KaydetSonra("personel", (p, eski, app, kalemler) => Ct.PersonelSonra(p, eski, app));
        // A precomputed doluluk_yuzde is used when the row carries it. A null percentage from zero
        // capacity becomes 0 through ?? and so never turns red.
        d.SatirRengi("personel", (k, app) => !k.Bool("aktif") ? Ct.Gri : (k.Var("doluluk_yuzde") ? k.Ondalik("doluluk_yuzde") : DolulukYuzde(k, app) ?? 0m) > 100m ? Ct.Kirmizi : null);

        // ── hizmet sözleşmesi ──
        d.Varsayilan("hizmet_sozlesme", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("hizmet_sozlesme", (s, eski, app, kalemler) => Ct.SozlesmeOnce(s, eski, app));
        d.KaydetSonra("hizmet_sozlesme", (s, eski, app, kalemler) => Ct.SozlesmeSonra(s, eski, app));
        d.ListeKosul("hizmet_sozlesme", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur"));
        // Non-active contracts are grey. Active ones whose bitis_tarihi sorts before today plus 60
        // days turn yellow, and this includes already expired ones. CompareOrdinal orders dates
        // correctly only in a fixed-width form such as yyyy-MM-dd.
        d.SatirRengi("hizmet_sozlesme", (k, app) => k.Metin("durum") != "aktif" ? Ct.Gri
            : !k["bitis_tarihi"].Bos() && string.CompareOrdinal(k.Metin("bitis_tarihi"), Ct.GunEkle(Ct.Bugun(), 60)) < 0 ? Ct.Sari : null);

        // ── yükümlülük şablonu ──
        d.Sanal("yukumluluk_sablon", "kural_ozeti", (k, app) => Ct.KuralOzeti(k));
        d.KaydetOnce("yukumluluk_sablon", (s, eski, app, kalemler) => Ct.SablonOnce(s, eski, app));
        // Inactive rows are grey and a non-empty kosul_hatasi is red. Otherwise the row is yellow
        // when mevzuat_teyit_tarihi is empty or earlier than one year before today.
        d.SatirRengi("yukumluluk_sablon", (k, app) => !k.Bool("aktif") ? Ct.Gri
            : !k["kosul_hatasi"].Bos() ? Ct.Kirmizi : k["mevzuat_teyit_tarihi"].Bos() || string.CompareOrdinal(k.Metin("mevzuat_teyit_tarihi"), Tr.TarihEkle(Ct.Bugun(), -1, "year")) < 0 ? Ct.Sari : null);

        // ── yasal termin ──
        d.Varsayilan("termin", "sorumlu_id", app => Ct.BenimPersonel(app) is { Count: > 0 } v ? v[0] : (long?)null);
        d.Sanal("termin", "zaman", (k, app) => Ct.TerminZaman(k));
        d.KaydetOnce("termin", (t, eski, app, kalemler) => Ct.TerminOnce(t, eski, app));
        d.KaydetSonra("termin", (t, eski, app, kalemler) => Ct.TerminSonra(t, eski, app));
        // The sorumlu_id IN filter is added only for cevre_gorevlisi, and for other roles the
        // second operand of + is null.
        d.ListeKosul("termin", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur") + (Ct.Rol(app) == "cevre_gorevlisi" ? new Kosul { "`sorumlu_id` IN (" + Ct.In(Ct.BenimPersonel(app)) + ")" } : null));
        // Both zamaninda and gec map to green, and any other zaman value gets no colour.
        d.SatirRengi("termin", (k, app) => Ct.TerminZaman(k) switch
        { "gecikti" => Ct.Kirmizi, "yaklasan" => Ct.Sari, "zamaninda" or "gec" => Ct.Yesil, "kapali" => Ct.Gri, _ => null });

        // ── saha ziyareti ──
        d.Varsayilan("ziyaret", "gorevli_id", app => Ct.BenimPersonel(app) is { Count: > 0 } v ? v[0] : (long?)null);
        d.KaydetOnce("ziyaret", (z, eski, app, kalemler) => Ct.ZiyaretOnce(z, eski, app));
        d.KaydetSonra("ziyaret", (z, eski, app, kalemler) => Ct.ZiyaretSonra(z, eski, app));
        // Clearing ziyaret_id on linked nonconformities before the delete leaves them in place
        // without a reference to the removed visit.
        d.SilOnce("ziyaret", (z, app) => app.Db.Sorgu("UPDATE `uygunsuzluk` SET `ziyaret_id` = NULL WHERE `ziyaret_id` = ?", z.Id));
        d.ListeKosul("ziyaret", app => Ct.KosulTesis(app, "tesis_id"));
        // In the default branch, a Tamamlandi visit whose konum_uygun is false turns yellow, just
        // like onay_bekliyor.
        d.SatirRengi("ziyaret", (k, app) => k.Metin("durum") switch
        { "onay_bekliyor" => Ct.Sari, "iptal" => Ct.Gri, "sahada" => Ct.Mavi, _ => k.Metin("durum") == Ct.Tamamlandi && !k.Bool("konum_uygun") ? Ct.Sari : null });

        // ── faaliyet raporu: EÇBS'ye yüklenmiş (kilitli) rapor silinemez ──
        d.Varsayilan("faaliyet_raporu", "donem_ayi", _ => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM-dd", Ct.Inv));
        d.KaydetOnce("faaliyet_raporu", (r, eski, app, kalemler) => Ct.FaaliyetOnce(r, eski, app));
        d.KaydetSonra("faaliyet_raporu", (r, eski, app, kalemler) => Ct.FaaliyetSonra(r, eski, app));
        d.SilOnce("faaliyet_raporu", (r, app) => { if (r.Bool("kilitli")) throw new Hata("EÇBS'ye yüklenmiş (kilitli) rapor silinemez."); });
        d.ListeKosul("faaliyet_raporu", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur"));
        d.DetayEk("faaliyet_raporu", CtArayuz.FaaliyetUyarilari);
        // An uploaded report is yellow only when zamaninda_mi is false. Any other status turns red
        // once son_yukleme_tarihi is before today, and otherwise yellow when eksik_saat is
        // positive.
        d.SatirRengi("faaliyet_raporu", (k, app) => k.Metin("durum") == Ct.EcbsYuklendi ? (!k.Bool("zamaninda_mi") ? Ct.Sari : null)
            : string.CompareOrdinal(k.Metin("son_yukleme_tarihi"), Ct.Bugun()) < 0 ? Ct.Kirmizi : k.Ondalik("eksik_saat") > 0 ? Ct.Sari : null);

        // ── uygunsuzluk: kritik veya gecikmiş olan kırmızı ──
        d.Varsayilan("uygunsuzluk", "tespit_eden_id", app => Ct.BenimPersonel(app) is { Count: > 0 } v ? v[0] : (long?)null);
        d.Sanal("uygunsuzluk", "gecikme_gun", (k, app) => Ct.UygunsuzlukGecikme(k));
        d.KaydetOnce("uygunsuzluk", (u, eski, app, kalemler) => Ct.UygunsuzlukOnce(u, eski, app));
        d.KaydetSonra("uygunsuzluk", (u, eski, app, kalemler) => Ct.UyumTemizle());
        // Control rows that reference the nonconformity have their link nulled first, so the
        // delete leaves them in place.
        d.SilOnce("uygunsuzluk", (u, app) => app.Db.Sorgu("UPDATE `ziyaret_kontrol` SET `uygunsuzluk_id` = NULL WHERE `uygunsuzluk_id` = ?", u.Id));
        d.ListeKosul("uygunsuzluk", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur"));
        // Kapandi and Iptal are checked first, so a closed critical item stays grey.
        // DogrulamaBekliyor turns blue only when the item is neither critical nor overdue.
        d.SatirRengi("uygunsuzluk", (k, app) => k.Metin("durum") is Ct.Kapandi or Ct.Iptal ? Ct.Gri
            : k.Metin("oncelik") == Ct.Kritik || Ct.UygunsuzlukGecikme(k) > 0 ? Ct.Kirmizi
            : k.Metin("durum") == Ct.DogrulamaBekliyor ? Ct.Mavi : null);

        // ── ölçüm analizi ──
        d.KaydetSonra("olcum_analiz", (o, eski, app, kalemler) => Ct.OlcumSonra(o, eski, app));
        // Nonconformities keep existing, with olcum_analiz_id nulled, when their analysis is
        // deleted.
        d.SilOnce("olcum_analiz", (o, app) => app.Db.Sorgu("UPDATE `uygunsuzluk` SET `olcum_analiz_id` = NULL WHERE `olcum_analiz_id` = ?", o.Id));
        d.ListeKosul("olcum_analiz", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur"));
        d.SatirRengi("olcum_analiz", (k, app) => k.Metin("genel_sonuc") == Ct.AsimVar ? Ct.Kirmizi : null);

        // ── atık hareketi: UATF numarası olmayan tehlikeli çıkış kırmızı ──
        d.KaydetOnce("atik_hareket", (a, eski, app, kalemler) => Ct.AtikOnce(a, eski, app));
        d.KaydetSonra("atik_hareket", (a, eski, app, kalemler) => Ct.UyumTemizle());
        d.ListeKosul("atik_hareket", app => Ct.KosulTesis(app, "tesis_id"));
        // Only outgoing hazardous movements with an empty uatf_no are red, and incoming movements
        // are never coloured.
        d.SatirRengi("atik_hareket", (k, app) => k.Metin("hareket_turu") == "cikis" && k.Bool("tehlikeli_mi") && Ct.Metin(k["uatf_no"]).Length == 0 ? Ct.Kirmizi : null);

        // ── resmî belge takibi ──
        d.Sanal("belge", "kalan_gun", (k, app) => Ct.BelgeKalan(k));
        d.KaydetOnce("belge", (b, eski, app, kalemler) => Ct.BelgeOnce(b, eski, app));
        d.KaydetSonra("belge", (b, eski, app, kalemler) => Ct.BelgeSonra(b, eski, app));
        // The role map restricts cevre_gorevlisi to belge rows whose personel_id is in its own
        // BenimPersonel list.
        d.ListeKosul("belge", app => Ct.KosulTesis(app, "tesis_id", "musteriye_gorunur", new Dictionary<string, string> { ["cevre_gorevlisi"] = "`personel_id` IN (" + Ct.In(Ct.BenimPersonel(app)) + ")" }));
        // A kalan_gun of 30 or less is red and up to 90 is yellow, so 45 gives yellow.
        d.SatirRengi("belge", (k, app) => Ct.BelgeKalan(k) switch { <= 30 => Ct.Kirmizi, <= 90 => Ct.Sari, _ => null });

        // ── hizmet bedeli tahakkuku ve tahsilat: cari dağıtımı ──
        d.KaydetOnce("tahakkuk", (t, eski, app, kalemler) => Ct.TahakkukOnce(t, eski, app, kalemler));
        // After each save, CariDagit reruns for the firm in musteri_firma_id.
        d.KaydetSonra("tahakkuk", (t, eski, app, kalemler) => Ct.CariDagit(app, t.Tam("musteri_firma_id")));
        d.SilOnce("tahakkuk", (t, app) => Ct.TahakkukSilOnce(t, app));
        d.ListeKosul("tahakkuk", app => Ct.KosulFirma(app, "musteri_firma_id"));
        // The pattern "is Kesildi or KismiOdendi" binds before &&, so red needs one of those
        // statuses and a vade_tarihi earlier than today.
        d.SatirRengi("tahakkuk", (k, app) => k.Metin("durum") == Ct.Iptal ? Ct.Gri
            : k.Metin("durum") is Ct.Kesildi or Ct.KismiOdendi && !k["vade_tarihi"].Bos() && string.CompareOrdinal(k.Metin("vade_tarihi"), Ct.Bugun()) < 0 ? Ct.Kirmizi
            : k.Metin("durum") == Ct.Taslak ? Ct.Sari : null);

        d.KaydetOnce("tahsilat", (t, eski, app, kalemler) => Ct.TahsilatOnce(t, eski, app));
        d.KaydetSonra("tahsilat", (t, eski, app, kalemler) => Ct.TahsilatSonra(t, eski, app));
        // After a delete, CariDagit runs directly for the firm, while saves go through
        // TahsilatSonra.
        d.SilSonra("tahsilat", (t, app) => Ct.CariDagit(app, t.Tam("musteri_firma_id")));
        d.ListeKosul("tahsilat", app => Ct.KosulFirma(app, "musteri_firma_id"));

        // ── pano ──
        d.PanoOzel(5, CtArayuz.PanoEcbs);
        d.PanoOzel(6, CtArayuz.PanoUyum);
        d.PanoOzel(7, CtArayuz.PanoKapasite);

        // ── raporlar ──
        d.Rapor("termin-uyum", CtRaporlar.TerminUyum);
        d.Rapor("ecbs-matris", CtRaporlar.EcbsMatris);
        d.Rapor("gorevli-yuk", CtRaporlar.GorevliYuk);
        d.Rapor("atik-beyan", CtRaporlar.AtikBeyan);
        d.Rapor("karlilik", CtRaporlar.Karlilik);

        // ── belgeler ──
        d.BelgeKosulu("ziyaret-tutanagi", (k, app) => k.Metin("durum") != Ct.Iptal);
        d.BelgeYaz("faaliyet-raporu", CtBelgeler.FaaliyetRaporu);
        d.BelgeYaz("ziyaret-tutanagi", CtBelgeler.ZiyaretTutanagi);
        d.BelgeYaz("yasal-takvim", CtBelgeler.YasalTakvim);

        // ── sayfalar ──
        d.Sayfa("yasal-takvim", YasalTakvimSayfasi.Ciz);
        d.Sayfa("rapor-merkezi", RaporMerkeziSayfasi.Ciz);
        d.Sayfa("saha", SahaSayfasi.Ciz);
        d.Sayfa("toplu-tahakkuk", TopluTahakkukSayfasi.Ciz);

        d.Baslangic(Ct.SablonYukle);
        d.Demo(CtDemo.Yukle);
        CtTestler.Kaydet(d);
    }

    /// <summary>
    /// Returns null when azami_kapasite_puani is zero or negative, which avoids dividing by zero.
    /// </summary>
    private static decimal? DolulukYuzde(Kayit k, Uygulama app)
    {
        var azami = k.Ondalik("azami_kapasite_puani");
        // For example, 13 used points against a capacity of 12 gives 108.33…, which is passed to
        // Ct.Yuvarla with 1.
        return azami > 0 ? Ct.Yuvarla(Ct.Kapasite(app, k.Id) / azami * 100m, 1) : null;
    }

    /// <summary>
    /// The first three scenarios are yielded only when a matching row exists, and the last three
    /// are always yielded.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        if (app.Listele("tesis", new Kosul { ["cil_kapsam"] = "ek1" }, "id ASC", sinir: 1).FirstOrDefault() is { } t1)
            yield return new EkranSenaryosu("sayfa-yasal-takvim-tesis", "s:yasal-takvim", new { tesis = t1.Id });
        if (app.Listele("tesis", new Kosul { ["cil_kapsam"] = "ek2" }, "id ASC", sinir: 1).FirstOrDefault() is { } t2)
            yield return new EkranSenaryosu("sayfa-yasal-takvim-ek2", "s:yasal-takvim", new { tesis = t2.Id });
        // Picks the lowest-id personnel row, using the condition key "kullanici_id !=" with a null
        // value.
        if (app.Listele("personel", new Kosul { ["kullanici_id !="] = null }, "id ASC", sinir: 1).FirstOrDefault() is { } gorevli)
            yield return new EkranSenaryosu("sayfa-saha-gorevli", "s:saha", new { gorevli = gorevli.Id });
        // The report centre opens two periods back from the current one, and toplu-tahakkuk opens
        // one period back.
        yield return new EkranSenaryosu("sayfa-rapor-merkezi-onceki", "s:rapor-merkezi", new { donem = Ct.DonemEkle(Ct.BuAy(), -2) });
        yield return new EkranSenaryosu("sayfa-toplu-tahakkuk-gecen-ay", "s:toplu-tahakkuk", new { donem = Ct.DonemEkle(Ct.BuAy(), -1) });
        // Chooses the facility with the most atik_hareket rows, and ties follow the database's
        // ordering.
        yield return new EkranSenaryosu("rapor-atik-beyan-kestel", "r:atik-beyan", new { tesis = app.Db.DegerTam(
            "SELECT `tesis_id` FROM `atik_hareket` GROUP BY `tesis_id` ORDER BY COUNT(*) DESC LIMIT 1") });
    }
}
