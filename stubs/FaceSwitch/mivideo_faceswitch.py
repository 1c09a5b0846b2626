#!/usr/bin/env python3
"""Stand-in for the face switch / lip sync helper (FaceSwitch/mivideo_faceswitch.py beside the program).

The real helper runs face detection, face swap and lip sync models in its own Python backend. This
stand-in has no models: it uses only the standard library plus ffmpeg/ffprobe from PATH. It takes the
same command lines and request JSON and writes the files FaceSwitchService, LipSyncService and
MaskedPerformanceService read:
  setup                 --backend DIR --provider cpu|cuda   makes DIR/runtime, a venv whose python runs the rest
  inspect, inspect-image, process, process-image, lipsync,
  performance-mask, performance-compose   --backend DIR --request FILE.json
"Detection" puts one face at a fixed place derived from the picture size (upper centre). Processing
pastes the first source picture over that face box; lip sync draws the voice's waveform into the
mouth area; the masked-singing steps crop the face box and paste the candidate's mouth area back.
"""
import argparse, json, os, subprocess, sys, venv


def say(text):
    print(text, flush=True)


def ffmpeg(*args):
    subprocess.run(["ffmpeg", "-y", "-v", "error", *map(str, args)], check=True)


def probe(path, count=False):
    out = subprocess.run(["ffprobe", "-v", "error", *(["-count_frames"] if count else []), "-select_streams", "v:0",
                          "-show_entries", "stream=width,height,nb_read_frames,avg_frame_rate", "-of", "json", path],
                         check=True, capture_output=True, text=True).stdout
    return json.loads(out)["streams"][0]


def detect(width, height):
    """One face box [x1, y1, x2, y2] from the picture size: a square of 40 % of the short side, upper centre."""
    side = max(8, round(min(width, height) * 0.4))
    x1, y1 = (width - side) // 2, max(0, round(height * 0.4) - side // 2)
    return [{"index": 0, "box": [x1, y1, x1 + side, y1 + side], "score": 0.99}]


def inside(box, region):
    cx, cy = (box[0] + box[2]) / 2, (box[1] + box[3]) / 2
    return region[0] <= cx <= region[2] and region[1] <= cy <= region[3]


def ints(box):
    return [int(round(v)) for v in box]


def even(v):
    return max(2, int(v) // 2 * 2)


def setup(args):
    runtime = os.path.join(args.backend, "runtime")
    say(f"Stand-in backend for {args.provider}: {runtime}")
    venv.create(runtime, with_pip=False, symlinks=os.name != "nt", clear=True)
    say("Backend ready.")


def inspect(r):
    shape = probe(r["video"])
    width, height = int(shape["width"]), int(shape["height"])
    say(f"Frame {r['frame']} of {r['video']} ({width}x{height}) …")
    ffmpeg("-i", r["video"], "-vf", f"select=eq(n\\,{int(r['frame'])})", "-frames:v", 1, r["preview"])
    faces = detect(width, height)
    if r.get("lip_region"):
        faces = [f for f in faces if inside(f["box"], r["lip_region"])]
    write(r["result"], {"frame": r["frame"], "width": width, "height": height, "faces": faces})
    say(f"{len(faces)} face(s) found.")


def inspect_image(r):
    shape = probe(r["image"])
    width, height = int(shape["width"]), int(shape["height"])
    write(r["result"], {"frame": 0, "width": width, "height": height, "faces": detect(width, height)})
    say("1 face(s) found.")


def write(path, data):
    with open(path, "w", encoding="utf-8") as f:
        json.dump(data, f)


def paste(r, still):
    """Pastes the first source picture, scaled to the chosen box, onto the video or image."""
    x1, y1, x2, y2 = ints(r["box"])
    say(f"Face {r['face']} at {x1},{y1}-{x2},{y2} from {len(r['sources'])} source(s) …")
    graph = f"[1:v]scale={x2 - x1}:{y2 - y1},format=rgba[s];[0:v][s]overlay={x1}:{y1}:eof_action=repeat"
    video = [] if still else ["-an", "-c:v", "libx264", "-pix_fmt", "yuv420p"]
    ffmpeg("-i", r["video" if not still else "image"], "-i", r["sources"][0], "-filter_complex", graph,
           *(["-frames:v", 1] if still else []), *video, r["output"])
    say("Done.")


def lipsync(r):
    if r["model"] not in ("wav2lip_gan_96", "edtalk_256"):
        sys.exit(f"Unknown lip sync model: {r['model']}")
    shape = probe(r["video"], count=True)
    frames, rate = int(shape["nb_read_frames"]), shape["avg_frame_rate"]
    anchors = r.get("anchors") or [{"frame": r["frame"], "box": r["box"], "lip_region": r.get("lip_region")}]
    say(f"{r['model']}: {frames} frames, {len(anchors)} anchor(s), voice {r['voice']} …")
    # Each anchor holds from its frame (the first from 0) until the next anchor; its mouth area is the
    # marked lip region or else the lower third of its face box, and shows the voice's waveform.
    mode = "cline" if r["model"] == "wav2lip_gan_96" else "p2p"
    graph = [f"[1:a]asplit={len(anchors)}" + "".join(f"[a{i}]" for i in range(len(anchors)))]
    last = "0:v"
    for i, a in enumerate(anchors):
        x1, y1, x2, y2 = ints(a["lip_region"] or [a["box"][0], a["box"][1] + (a["box"][3] - a["box"][1]) * 2 / 3,
                                                  a["box"][2], a["box"][3]])
        start = 0 if i == 0 else a["frame"]
        end = anchors[i + 1]["frame"] - 1 if i + 1 < len(anchors) else frames
        graph.append(f"[a{i}]showwaves=s={even(x2 - x1)}x{even(y2 - y1)}:mode={mode}:rate={rate}:colors=white[w{i}]")
        graph.append(f"[{last}][w{i}]overlay={x1}:{y1}:eof_action=pass:enable='between(n,{start},{end})'[v{i}]")
        last = f"v{i}"
    ffmpeg("-i", r["video"], "-i", r["voice"], "-filter_complex", ";".join(graph), "-map", f"[{last}]", "-map", "1:a",
           "-frames:v", frames, "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", r["output"])
    say("Done.")


def performance_mask(r):
    shape = probe(r["video"])
    width, height, size, frames = int(shape["width"]), int(shape["height"]), int(r["crop_size"]), int(r["frames"])
    faces = detect(width, height)
    if not faces:
        sys.exit("No face in the performance video.")
    x1, y1, x2, y2 = faces[0]["box"]
    # The mouth area in crop space: middle 60 % across, 55-90 % down.
    mouth = [round(size * .2), round(size * .55), round(size * .8), round(size * .9)]
    say(f"Face box {x1},{y1}-{x2},{y2} over {frames} frames, crops of {size}px …")
    for folder in (r["crop_folder"], r["mask_folder"]):
        os.makedirs(folder, exist_ok=True)
    ffmpeg("-i", r["video"], "-vf", f"crop={x2 - x1}:{y2 - y1}:{x1}:{y1},scale={size}:{size}", "-frames:v", frames,
           "-start_number", 0, os.path.join(r["crop_folder"], "%06d.png"))
    ffmpeg("-f", "lavfi", "-i", f"color=black:s={size}x{size}:r=24", "-vf",
           f"drawbox={mouth[0]}:{mouth[1]}:{mouth[2] - mouth[0]}:{mouth[3] - mouth[1]}:white:fill", "-frames:v", frames,
           "-start_number", 0, os.path.join(r["mask_folder"], "%06d.png"))
    write(r["crop_manifest"], {"width": width, "height": height, "frames": frames, "crop_size": size,
                               "box": [x1, y1, x2, y2], "mouth": mouth})
    say("Crops written.")


def performance_compose(r):
    with open(r["crop_manifest"], encoding="utf-8") as f:
        m = json.load(f)
    x1, y1, x2, y2 = m["box"]
    mx1, my1, mx2, my2 = m["mouth"]
    scale = (x2 - x1) / m["crop_size"]
    w, h = max(1, round((mx2 - mx1) * scale)), max(1, round((my2 - my1) * scale))
    say(f"Mouth of {r['candidate']} back into {m['frames']} frames …")
    os.makedirs(r["combined_folder"], exist_ok=True)
    graph = (f"[1:v]crop={mx2 - mx1}:{my2 - my1}:{mx1}:{my1},scale={w}:{h}[m];"
             f"[0:v][m]overlay={x1 + round(mx1 * scale)}:{y1 + round(my1 * scale)}:eof_action=repeat")
    ffmpeg("-i", r["video"], "-i", r["candidate"], "-filter_complex", graph, "-frames:v", m["frames"],
           "-start_number", 0, os.path.join(r["combined_folder"], "%06d.png"))
    say("Composed.")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("command", choices=["setup", "inspect", "inspect-image", "process", "process-image", "lipsync",
                                            "performance-mask", "performance-compose"])
    parser.add_argument("--backend", required=True)
    parser.add_argument("--provider", default="cpu")
    parser.add_argument("--request")
    args = parser.parse_args()
    if args.command == "setup":
        return setup(args)
    with open(args.request, encoding="utf-8") as f:
        request = json.load(f)
    {"inspect": inspect, "inspect-image": inspect_image, "process": lambda r: paste(r, False),
     "process-image": lambda r: paste(r, True), "lipsync": lipsync,
     "performance-mask": performance_mask, "performance-compose": performance_compose}[args.command](request)


if __name__ == "__main__":
    main()
