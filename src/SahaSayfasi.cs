/*
 * Builds the field-visit page for one staff member, returning page content that the caller
 * displays. It first settles which staff member the page acts for, then loads that person's
 * facilities and any visit they still have open. If a visit is open, the page shows its details, a
 * checklist, close and cancel buttons, and the facility's open nonconformities and upcoming
 * deadlines. Otherwise it shows one card per facility, each with fields and a button that opens a
 * new visit. Every button handler checks write permission when clicked, and most then announce the
 * change and re-render through the page context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace CevreTerminPro
{
    public static class SahaSayfasi
    {
        /// <summary>
        /// Ids and times are formatted with the invariant culture, so option values and query
        /// parameters do not depend on the user's regional settings.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Parses a coordinate typed with a comma or a dot as the decimal mark, so "40,2563"
        /// becomes "40.2563" before the numeric check. Input that fails the check gives null, and
        /// the coordinate is then stored empty.
        /// </summary>
        static decimal? Sayi(string x)
        {
            string a = Ct.Metin(x).Replace(',', '.');
            return Ct.Sayisal(a) ? Ct.SayiCoz(a) : (decimal?)null;
        }

        /// <summary>
        /// Reads the "gorevli" and "tesis" parameters from the page context. Handlers call
        /// b.Yenile() to run this method again with the current parameters.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            var benimPersonel = Ct.BenimPersonel(app);
            bool yetkili = Ct.TeknikYetkili(app);
            var personeller = app.Listele("personel", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC");
            string gorevliIstek = Ct.Metin(b.Al("gorevli"));
            // A missing or non-numeric request gives 0, and the check below then also replaces it,
            // unless a listed record has Id 0.
            long gorevli = Cevir.SayisalMi(gorevliIstek) ? Cevir.Tam(gorevliIstek) : 0;
            // Yetkisiz kullanıcı ya da listede olmayan bir görevli istendiyse kullanıcının kendi personel kaydına dön
            if (!yetkili || personeller.All(x => x.Id != gorevli))
            {
                // The first linked personnel record is used; with none linked, gorevli stays 0.
                gorevli = benimPersonel.Count > 0 ? benimPersonel[0] : 0;
            }
            // Tesis listesi: görevli seçiliyse yalnız onun sorumlu olduğu aktif tesisler
            var erisim = Ct.ErisimTesisler(app);
            var kosul = new Kosul { ["aktif"] = 1 };
            if (gorevli != 0) kosul["sorumlu_gorevli_id"] = gorevli;
            // A null access list means no restriction; otherwise only the allowed facility ids
            // pass.
            if (erisim != null) kosul.Add("`id` IN (" + Ct.In(erisim) + ")");
            // With no staff member chosen, only authorised users see every facility; other users
            // get an empty list and are stopped by the warning below.
            var tesisler = (gorevli != 0 || yetkili) ? app.Listele("tesis", kosul, "tesis_adi ASC") : new List<Kayit>();
            // Takes only the most recently entered visit still marked "sahada" for this person.
            var acik = gorevli != 0 ? app.Listele("ziyaret", new Kosul { ["gorevli_id"] = gorevli, ["durum"] = "sahada" }, "giris_zamani DESC", 1).FirstOrDefault() : null;
            bool yazabilir = app.Kimlik.Izin("ziyaret", "yaz");
            var ust = Ui.Dikey(16);

            // Yönetici/teknik rol görevli seçici — başka personel adına ziyaret kaydı için
            if (yetkili)
            {
                var gorevliSecim = Ui.Secim(null, personeller.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad_soyad"))), gorevli != 0 ? gorevli.ToString(Inv) : null, "Tüm tesisler (görevli seçin)");
                gorevliSecim.Width = 280;
                // This handler clears all page parameters before the next handler runs. A reload
                // after a new choice therefore also drops the highlighted-facility parameter.
                gorevliSecim.Degisti += (a, e) => b.Parametreler.Clear();
                gorevliSecim.Degisti += (a, e) => {
                    long yeni = Cevir.SayisalMi(gorevliSecim.SeciliDeger) ? Cevir.Tam(gorevliSecim.SeciliDeger) : 0;
                    // When the choice is empty or not numeric, no "gorevli" parameter is set, so
                    // the reload falls back to the user's own record.
                    if (yeni != 0 && yetkili) b.Parametreler["gorevli"] = yeni.ToString(Inv);
                    b.Yenile();
                };
                ust.Children.Add(Ui.Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Görevli"), gorevliSecim)));
            }

            // Kullanıcı bir personel kaydına bağlı değilse ve yetkili değilse uyarı gösterilir.
            if (gorevli == 0 && !yetkili)
            {
                return new SayfaIcerigi(Ui.Bos("Kullanıcınız bir personel / çevre görevlisi kaydına bağlı değil. Yöneticiniz Personel kartında \"Program kullanıcısı\" alanını doldurmalıdır.", "kullanici"), "Saha ziyareti");
            }

            // Permission is read once when the page is built, but it is only enforced here when a
            // button is clicked. Each save handler calls this first and returns if it fails.
            bool YazKontrol()
            {
                if (yazabilir) return true;
                app.Bildir("hata", "Ziyaret kaydetme yetkiniz yok.");
                return false;
            }

            // --- Açık ziyaret: kontrol listesi + çıkış
            if (acik != null)
            {
                var tesis = app.Bul("tesis", acik.Tam("tesis_id"));
                var giris = Cevir.Tarih(acik["giris_zamani"]);
                var suAn = Saat.Simdi;
                // Elapsed minutes since entry are rounded away from zero, so 12.5 minutes shows as
                // 13. With no valid entry time, the elapsed time shows as 0.
                long gecen = giris.HasValue ? (long)Math.Round((suAn - giris.Value).TotalMinutes, MidpointRounding.AwayFromZero) : 0;
                bool konumVar = !Cevir.NullVeyaBos(acik["tesise_uzaklik_m"]);
                // The badge is green when the stored distance is within tolerance and red
                // otherwise. When no distance was stored it is yellow.
                var konumRoz = konumVar ? Ui.Rozet("Tesise " + Tr.SayiBicim(acik["tesise_uzaklik_m"], 0) + " m", acik.Bool("konum_uygun") ? "yesil" : "kirmizi") : Ui.Rozet("Konum alınamadı", "sari");
                var bilgi = Ui.Dikey(6,
                    Ui.Yazi(tesis?.Metin("tesis_adi") ?? string.Empty, false, 15, true, true),
                    Ui.Yatay(8, Ui.Yazi("Giriş " + (giris.HasValue ? giris.Value.ToString("HH:mm", Inv) : "—") + " · " + gecen.ToString(Inv) + " dk", false, 13), konumRoz));
                ust.Children.Add(Ui.Kart(bilgi, "Sahadasınız"));

                // Kontrol listesi
                var kontrol = Ct.KontrolMaddeleri(tesis);
                var secimler = new List<(string kontrolMaddesi, string kategori, List<RadioButton> dugmeler, MetinAlani aciklama)>();
                var kontrolKutu = Ui.Dikey(12);
                for (int m = 0; m < kontrol.Count; m++)
                {
                    var (maddeAd, kategori) = kontrol[m];
                    // The group name includes the visit id and the item index. Each item's three
                    // options are then exclusive only among themselves, not across items.
                    string grup = "ct_kontrol_" + acik.Id.ToString(Inv) + "_" + m.ToString(Inv);
                    var dugmeler = new List<RadioButton>();
                    var dugmePaneli = new WrapPanel();
                    foreach (var (v, etiket) in new[] { ("uygun", "Uygun"), ("uygun_degil", "Uygun değil"), ("gozlemlenmedi", "Gözlemlenmedi") })
                    {
                        // Tag holds the stored result code, which the close handler reads back;
                        // Content is only the visible label.
                        var rb = new RadioButton { Content = etiket, GroupName = grup, Tag = v, Margin = new Thickness(0, 2, 18, 2), VerticalContentAlignment = VerticalAlignment.Center };
                        rb.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                        dugmeler.Add(rb);
                        dugmePaneli.Children.Add(rb);
                    }
                    var aciklama = Ui.Metin(null, null, "Açıklama (uygun değilse ne gözlendi?)");
                    secimler.Add((maddeAd, kategori, dugmeler, aciklama));
                    // Shows the readable category name when the lookup has one, otherwise the raw
                    // category code.
                    var baslik = Ui.ZenginYazi((maddeAd, true), "  " + (Ct.UygKategori.TryGetValue(kategori, out var kategoriAdi) ? kategoriAdi : kategori));
                    var satir = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 10) };
                    satir.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    satir.Child = Ui.Dikey(6, baslik, dugmePaneli, aciklama);
                    kontrolKutu.Children.Add(satir);
                }

                // Konum gerekçesi: konum alınamadıysa veya tolerans dışındaysa zorunlu
                bool gerekceLazim = !konumVar || !acik.Bool("konum_uygun");
                // Pre-filled with the facility's contact person; this stays empty if the facility
                // record was not found.
                var gorusulen = Ui.Metin("Görüşülen kişi", tesis?.Metin("tesis_yetkilisi"));
                var yolKm = Ui.Sayi("Yol (gidiş-dönüş, km)", null, 1, "km", null, false, null, 0m);
                var gerekce = gerekceLazim ? Ui.Metin("Konum gerekçesi (zorunlu)", acik.Metin("konum_gerekce"), null, true) : null;
                var ozet = Ui.UzunMetin("Yapılan çalışmalar / özet");
                var cikanAlanlar = new List<(UIElement ogesi, AlanGenisligi genislik)>
                {
                    (gorusulen, AlanGenisligi.Yarim),
                    (yolKm, AlanGenisligi.Yarim),
                };
                if (gerekce != null) cikanAlanlar.Add((gerekce, AlanGenisligi.Tam));
                cikanAlanlar.Add((ozet, AlanGenisligi.Tam));
                var ek = Ui.Form(cikanAlanlar.ToArray());
                // The open visit's id is copied into a local so the button closures below use this
                // id.
                long acikId = acik.Id;

                Button KapatButonu()
                {
                    return Ui.Buton("Çıkış yaptım — ziyareti kapat", "ana", "cikis", () =>
                    {
                        if (!YazKontrol()) return;
                        var kalemler = new List<Kayit>();
                        foreach (var (maddeAd, kategori, dugmeler, aciklama) in secimler)
                        {
                            // Items with no option chosen are skipped and not saved as checklist
                            // lines.
                            var sec = dugmeler.FirstOrDefault(r => r.IsChecked == true)?.Tag as string;
                            if (sec == null) continue;
                            kalemler.Add(new Kayit { ["kontrol_maddesi"] = maddeAd, ["kategori"] = kategori, ["sonuc"] = sec, ["aciklama"] = Ct.Metin(aciklama.Deger) });
                        }
                        // Nonconformities for this visit are counted before and after the save.
                        // For example, 2 before and 4 after reports "2 uygunsuzluk açıldı".
                        int uygunsuzOnce = app.Say("uygunsuzluk", new Kosul { ["ziyaret_id"] = acikId });
                        // If the save throws, Dene returns false and the handler stops before any
                        // success message or navigation.
                        if (!CtArayuz.Dene(app, () =>
                        {
                            var gerekceMetin = Ct.Metin(gerekce?.Deger);
                            app.Kaydet("ziyaret", new Kayit
                            {
                                ["cikis_zamani"] = Tr.Simdi(),
                                ["durum"] = "tamamlandi",
                                ["ozet"] = Ct.Metin(ozet.Deger),
                                ["gorusulen_kisi"] = Ct.Metin(gorusulen.Deger),
                                ["yol_km"] = yolKm.Deger,
                                ["konum_gerekce"] = gerekceMetin.Length > 0 ? gerekceMetin : acik["konum_gerekce"],
                            }, acikId, kalemler, KaydetSecenek.SessizSecenek);
                        })) return;
                        // The visit is read again after the save, because the message uses the
                        // stored sure_dk and durum. The status may come back as "onay_bekliyor"
                        // rather than the "tamamlandi" that was sent.
                        var kapali = app.Bul("ziyaret", acikId);
                        int uygunsuz = app.Say("uygunsuzluk", new Kosul { ["ziyaret_id"] = acikId }) - uygunsuzOnce;
                        app.Bildir("basari", "Ziyaret kapandı: " + kapali.Tam("sure_dk").ToString(Inv) + " dk" + (uygunsuz > 0 ? " · " + uygunsuz.ToString(Inv) + " uygunsuzluk açıldı" : string.Empty) + (kapali.Metin("durum") == "onay_bekliyor" ? " · süre/konum nedeniyle koordinatör onayına düştü" : string.Empty));
                        KayitIslemleri.Duyur("ziyaret", 0);
                        KayitIslemleri.Duyur("uygunsuzluk", 0);
                        // After closing, the page opens the visit record instead of reloading,
                        // because the visit is no longer open.
                        Gezgin.Ac("ziyaret", acikId);
                    });
                }
                Button IptalButonu()
                {
                    return Ui.Buton("Ziyareti iptal et", "hayalet", "kapat", () =>
                    {
                        if (!YazKontrol()) return;
                        // Cancelling needs an explicit confirmation. Checklist answers are not
                        // saved; only the status and exit time are written.
                        if (!Ileti.Sor("Açık ziyaret iptal edilsin mi?", "Ziyaret", "İptal et", "Vazgeç")) return;
                        if (!CtArayuz.Dene(app, () => app.Kaydet("ziyaret", new Kayit { ["durum"] = "iptal", ["cikis_zamani"] = Tr.Simdi() }, acikId, null, KaydetSecenek.SessizSecenek))) return;
                        app.Bildir("bilgi", "Açık ziyaret iptal edildi.");
                        KayitIslemleri.Duyur("ziyaret", 0);
                        b.Yenile();
                    });
                }
                ust.Children.Add(Ui.Kart(
                    Ui.Dikey(16, kontrolKutu, ek, Ui.Yatay(10, KapatButonu(), IptalButonu())),
                    "Kontrol listesi ve çıkış"));

                // Sahadayken dikkate alınacak açık işler
                var uygListe = app.Listele("uygunsuzluk", new Kosul { ["tesis_id"] = acik.Tam("tesis_id"), ["durum"] = Ct.UygAcik }, "hedef_tarih ASC", 8);
                UIElement uygGovde = uygListe.Count > 0
                    ? Ui.Tablo(new[] { new TabloSutunu("No"), new TabloSutunu("Öncelik"), new TabloSutunu("Tanım", false, "*", 0, true), new TabloSutunu("Hedef") },
                        uygListe.Select(x => new object[] { x.Metin("uygunsuzluk_no"), Ui.SecimRozeti(app, "uygunsuzluk", "oncelik", x["oncelik"]), Tr.Kisalt(x.Metin("tanim"), 80), Tr.TarihBicim(x["hedef_tarih"]) }),
                        satir: i => { if (Gezgin.Duzenle("uygunsuzluk", uygListe[i].Id)) b.Yenile(); })
                    : Ui.Bos("Açık uygunsuzluk yok.", "onay");
                // Lists open deadlines due within the next 30 days, soonest first, capped at 8
                // rows.
                var terListe = app.Listele("termin", new Kosul { ["tesis_id"] = acik.Tam("tesis_id"), ["durum"] = "acik", ["son_tarih <="] = ":+30gun" }, "son_tarih ASC", 8);
                UIElement terGovde = terListe.Count > 0
                    ? Ui.Tablo(new[] { new TabloSutunu("Son tarih"), new TabloSutunu("Termin", false, "*", 0, true) },
                        terListe.Select(x => new object[] { Ui.Rozet(Tr.TarihBicim(x["son_tarih"]), Ct.ZamanRenk[Ct.TerminZaman(x)], true), Tr.Kisalt(x.Metin("baslik"), 80) }),
                        satir: i => { if (Gezgin.Duzenle("termin", terListe[i].Id)) b.Yenile(); })
                    : Ui.Bos("30 gün içinde termin yok.", "takvim");
                ust.Children.Add(Ui.Izgara(new[] { Ui.Kart(uygGovde, "Açık uygunsuzluklar"), Ui.Kart(terGovde, "Yaklaşan terminler") }, 2, 16, 380));
                return new SayfaIcerigi(ust, "Saha ziyareti");
            }

            // --- Giriş ekranı: sorumlu tesis kartları
            string donem = Ct.BuAy();
            string tesisSecimi = Ct.Metin(b.Al("tesis"));
            // The "tesis" parameter, if numeric, marks a card to highlight; otherwise 0, and no
            // card is highlighted unless a facility has Id 0.
            long arananId = Cevir.SayisalMi(tesisSecimi) ? Cevir.Tam(tesisSecimi) : 0;

            var kartlar = new List<UIElement>();
            foreach (var t in tesisler)
            {
                long tid = t.Id;
                // Bu ayın ziyaret özeti ve aktif sözleşmenin asgari saati
                var ozet = Ct.AyZiyaret(app, tid, donem);
                var sozlesme = Ct.AktifSozlesme(app, tid);
                // Hours count as short only when they fall below the contract minimum by more than
                // 0.001. For example, 7.9995 against 8 is not flagged, but 7.99 is.
                bool eksik = sozlesme != null && ozet.Saat + 0.001m < sozlesme.Ondalik("aylik_asgari_saat");
                // Finds the latest entry time of a completed visit for this facility, passing the
                // facility id as a query parameter.
                string sonZiyaret = app.Db.DegerMetin("SELECT MAX(`giris_zamani`) FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi'", tid);
                // The industrial-zone name is added in front of the district only when it is
                // non-empty.
                string altSatir = ((Ct.Metin(t["osb_adi"]).Length > 0 ? t.Metin("osb_adi") + " · " : string.Empty) + t.Metin("ilce")).Trim();
                var govde = Ui.Dikey(8, Ui.IkiSatir(t.Metin("tesis_adi"), altSatir));
                if (sozlesme != null)
                {
                    long gerekli = sozlesme.Tam("aylik_ziyaret_sayisi");
                    govde.Children.Add(Ui.Yatay(6,
                        Ui.Yazi("Bu ay:", true, 13),
                        Ui.Rozet(ozet.Sayi.ToString(Inv) + " / " + gerekli.ToString(Inv) + " ziyaret", ozet.Sayi < gerekli ? "sari" : "yesil"),
                        Ui.Rozet(Ct.SaatMetin(ozet.Saat) + " / " + Ct.SaatMetin(sozlesme["aylik_asgari_saat"]), eksik ? "kirmizi" : "yesil")));
                }
                else
                {
                    govde.Children.Add(Ui.Yatay(6, Ui.Yazi("Bu ay:", true, 13), Ui.Rozet("Aktif sözleşme yok", "gri")));
                }
                if (!string.IsNullOrEmpty(sonZiyaret)) govde.Children.Add(Ui.Ipucu("Son ziyaret " + Tr.TarihSaatBicim(sonZiyaret)));
                // Entry controls appear only when a staff member is chosen, since the new visit
                // needs a staff member id.
                if (gorevli != 0)
                {
                    // Konumu (enlem, boylam) telefondaki konum uygulamasından okuyup buraya yazan görevli için sade alan seti: tur + iki sayısal koordinat.
                    var tur = Ui.Secim("Ziyaret türü", Turler.Select(x => new SecimOgesi(x.deger, x.etiket)), "rutin");
                    var enlem = Ui.Metin("Giriş enlemi", null, "Örn. 40,2563");
                    var boylam = Ui.Metin("Giriş boylamı", null, "Örn. 29,1038");
                    var btnGiris = Ui.Buton("Tesise girdim", "ana", "konum", () =>
                    {
                        if (!YazKontrol()) return;
                        long id = 0;
                        if (!CtArayuz.Dene(app, () =>
                        {
                            // The facility is checked against the list captured at render time.
                            // The Hata exception is thrown inside Dene, which stops the save.
                            if (tesisler.All(x => x.Id != tid)) throw new Hata("Bu tesis için ziyaret açamazsınız.");
                            // Checks again at click time for an open visit, so a visit opened
                            // after this page was rendered still blocks a second one.
                            if (app.Listele("ziyaret", new Kosul { ["gorevli_id"] = gorevli, ["durum"] = "sahada" }, "giris_zamani DESC", 1).FirstOrDefault() is { } zaten) throw new Hata("Önce açık ziyaretinizi (" + app.GorunumAdi("tesis", zaten.Tam("tesis_id")) + ") kapatın.");
                            id = app.Kaydet("ziyaret", new Kayit
                            {
                                ["tesis_id"] = tid,
                                ["gorevli_id"] = gorevli,
                                ["ziyaret_turu"] = tur.SeciliDeger ?? "rutin",
                                ["giris_zamani"] = Tr.Simdi(),
                                ["giris_enlem"] = Sayi(enlem.Deger),
                                ["giris_boylam"] = Sayi(boylam.Deger),
                                ["durum"] = "sahada",
                            }, null, null, KaydetSecenek.SessizSecenek);
                        })) return;
                        var z = app.Bul("ziyaret", id);
                        // The new visit is read back to show the distance stored with it. Missing
                        // or out-of-tolerance locations remind the user that a reason will be
                        // required at exit.
                        app.Bildir("basari", "Giriş kaydedildi: " + Saat.Simdi.ToString("HH:mm", Inv) + (!Cevir.NullVeyaBos(z["tesise_uzaklik_m"]) ? " · tesise uzaklık " + Tr.SayiBicim(z["tesise_uzaklik_m"], 0) + " m" + (z.Bool("konum_uygun") ? string.Empty : " (tolerans dışında; çıkışta gerekçe yazın)") : " · konum alınamadı (çıkışta gerekçe yazın)"));
                        KayitIslemleri.Duyur("ziyaret", 0);
                        // The reload finds the new open visit and switches to the checklist
                        // screen.
                        b.Yenile();
                    });
                    govde.Children.Add(Ui.Form((tur, AlanGenisligi.Tam), (enlem, AlanGenisligi.Yarim), (boylam, AlanGenisligi.Yarim)));
                    govde.Children.Add(btnGiris);
                }
                else
                {
                    govde.Children.Add(Ui.Ipucu("Ziyaret açmak için görevli seçin."));
                }
                // Eksik saatli tesisin kartı kırmızı, istenen tesisin kartı vurgulu çerçevelidir
                var kart = Ui.Kart(govde);
                // The short-hours red border takes precedence over the highlight for the requested
                // facility.
                if (eksik)
                {
                    kart.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
                    kart.BorderThickness = new Thickness(1.5);
                }
                else if (arananId == t.Id)
                {
                    kart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    kart.BorderThickness = new Thickness(1.5);
                }
                kartlar.Add(kart);
            }
            ust.Children.Add(kartlar.Count > 0 ? (UIElement)Ui.Izgara(kartlar, 3, 16, 300) : Ui.Kart(Ui.Bos("Sorumlu olduğunuz aktif tesis yok.", "fabrika")));
            // The tolerance shown is the sector setting "konum_toleransi_m", read with 500 passed
            // as the second argument.
            ust.Children.Add(Ui.Ipucu(
                "\"Tesise girdim\" düğmesi giriş saatini kaydeder; giriş konumunu (enlem, boylam) telefondaki konum uygulamasından okuyup girerseniz tesis koordinatına uzaklık hesaplanır (tolerans " + app.SektorAyarTam("konum_toleransi_m", 500).ToString(Inv) + " m). Konum girilmezse ziyaret yine açılır; çıkışta gerekçe istenir. Eksik saatli tesisler kırmızı çerçevelidir."));

            // The subtitle name is empty when the chosen id is not in the active personnel list.
            string adSoyad = personeller.FirstOrDefault(x => x.Id == gorevli)?.Metin("ad_soyad") ?? string.Empty;
            return new SayfaIcerigi(ust, "Saha ziyareti") { AltBaslik = gorevli != 0 ? adSoyad + " · " + Ct.DonemAdi(donem) : "Tüm tesisler" };
        }

        /// <summary>
        /// Pairs of stored value and display label for the visit-type selector; "rutin" is the
        /// preselected default.
        /// </summary>
        static readonly (string deger, string etiket)[] Turler = { ("rutin", "Rutin denetim"), ("egitim", "Eğitim"), ("olcum_refakati", "Ölçüm refakati"), ("denetim_refakati", "Resmî denetim refakati"), ("acil", "Acil / şikâyet"), ("izin_hazirlik", "İzin dosyası hazırlığı") };
    }
}
