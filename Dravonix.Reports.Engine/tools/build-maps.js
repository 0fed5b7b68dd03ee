// Builds src/Maps/maps.json.gz, the map catalogue MapCatalog embeds, from Natural Earth
// countries (public domain) as served by the npm package world-atlas, with Spanish names from
// i18n-iso-countries. Not part of the build. Run it from a scratch folder outside the repo:
//   npm install world-atlas@2 topojson-client@3 i18n-iso-countries@7
//   NODE_PATH=$PWD/node_modules node /path/to/build-maps.js /path/to/Dravonix.Reports.Engine/src/Maps/maps.json.gz
// Shape read by MapCatalog.Load:
//   { "<map>": { "title": s, "regions": [ { "k": key, "n": [names], "p": [[lon,lat,…] rings] } ] } }
const fs = require("fs");
const zlib = require("zlib");
const topojson = require("topojson-client");
const countries = require("i18n-iso-countries");
countries.registerLocale(require("i18n-iso-countries/langs/es.json"));

// Natural Earth cuts rings at ±180°, but a stitched ring can still run along one side of the
// antimeridian and jump to the other (Fiji, Chukotka). Each stretch between two jumps is drawn as
// its own ring, closed along the meridian, so no polygon streaks across the whole map.
function splitAtAntimeridian(ring) {
  const points = ring.slice(0, -1); // GeoJSON repeats the first point at the end
  const jump = i => Math.abs(points[i][0] - points[(i + points.length - 1) % points.length][0]) > 180;
  const first = points.findIndex((_, i) => jump(i));
  if (first < 0) return [ring];
  const rotated = points.slice(first).concat(points.slice(0, first));
  const pieces = [];
  rotated.forEach((pt, i) => {
    if (i === 0 || Math.abs(pt[0] - rotated[i - 1][0]) > 180) pieces.push([]);
    pieces[pieces.length - 1].push(pt);
  });
  return pieces;
}

// Outer rings only: MapLayout fills every ring, so a hole would paint over the country inside it.
function regions(topology, keep, decimals) {
  const round = v => +v.toFixed(decimals);
  return topojson.feature(topology, topology.objects.countries).features
    .filter(f => f.geometry && (!keep || keep.includes(f.id)))
    .map(f => {
      const english = f.properties.name;
      const spanish = f.id && countries.getName(f.id, "es") || english;
      const polygons = f.geometry.type === "Polygon" ? [f.geometry.coordinates] : f.geometry.coordinates;
      const rings = polygons.flatMap(p => splitAtAntimeridian(p[0])).map(ring => {
        const flat = [];
        for (const [lon, lat] of ring) {
          const x = round(lon), y = round(lat);
          // Rounding can make neighbouring points equal; those add nothing.
          if (flat.length && flat[flat.length - 2] === x && flat[flat.length - 1] === y) continue;
          flat.push(x, y);
        }
        return flat;
      }).filter(r => r.length >= 6);
      const key = f.id && countries.numericToAlpha3(f.id) || english;
      return { k: key, n: [...new Set([spanish, english])], p: rings };
    })
    .filter(r => r.p.length > 0);
}

// Guatemala, Belice, El Salvador, Honduras, Nicaragua, Costa Rica, Panamá (ISO numeric codes).
const centralAmerica = ["320", "084", "222", "340", "558", "188", "591"];
const maps = {
  "Mundo": { title: "Mundo", regions: regions(require("world-atlas/countries-110m.json"), null, 1) },
  "Centroamérica": { title: "Centroamérica", regions: regions(require("world-atlas/countries-50m.json"), centralAmerica, 2) },
};
const out = process.argv[2] || "maps.json.gz";
fs.writeFileSync(out, zlib.gzipSync(JSON.stringify(maps), { level: 9 }));
console.log(out, fs.statSync(out).size, "bytes;",
  Object.entries(maps).map(([k, m]) => `${k}: ${m.regions.length} regions`).join(", "));
