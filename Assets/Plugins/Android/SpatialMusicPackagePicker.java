package com.spatialmusic.android;

import android.app.Activity;
import android.app.Fragment;
import android.content.Intent;
import android.net.Uri;
import android.os.Bundle;
import java.io.File;
import java.io.FileOutputStream;
import java.io.InputStream;
import java.io.OutputStream;

/**
 * The app's Java side of the processed-song package import: opens Android's document picker through a headless
 * fragment (so no manifest entry is needed), copies the chosen document into the cache directory on a background
 * thread, and leaves "OK|path", "CANCELLED|" or "ERROR|message" for consumeResult.
 */
public final class SpatialMusicPackagePicker {
    private static final int REQUEST_CODE = 0x5350;
    private static String result;

    private SpatialMusicPackagePicker() {
    }

    public static void open(final Activity activity, String extension, String cacheDirectory) {
        final Bundle arguments = new Bundle();
        arguments.putString("extension", extension);
        arguments.putString("cacheDirectory", cacheDirectory);
        activity.runOnUiThread(() -> {
            PickerFragment fragment = new PickerFragment();
            fragment.setArguments(arguments);
            activity.getFragmentManager().beginTransaction().add(fragment, "SpatialMusicPackagePicker").commitAllowingStateLoss();
        });
    }

    /** The picker's result once, then null. */
    public static synchronized String consumeResult() {
        String value = result;
        result = null;
        return value;
    }

    private static synchronized void finish(String value) {
        result = value;
    }

    public static final class PickerFragment extends Fragment {
        @Override
        public void onCreate(Bundle savedInstanceState) {
            super.onCreate(savedInstanceState);
            if (savedInstanceState != null) {
                return;
            }

            Intent intent = new Intent(Intent.ACTION_OPEN_DOCUMENT);
            intent.addCategory(Intent.CATEGORY_OPENABLE);
            intent.setType("*/*");
            startActivityForResult(intent, REQUEST_CODE);
        }

        @Override
        public void onActivityResult(int requestCode, int resultCode, Intent data) {
            if (requestCode != REQUEST_CODE) {
                return;
            }

            final Activity activity = getActivity();
            getFragmentManager().beginTransaction().remove(this).commitAllowingStateLoss();
            final Uri document = resultCode == Activity.RESULT_OK && data != null ? data.getData() : null;
            if (document == null) {
                finish("CANCELLED|");
                return;
            }

            final Bundle arguments = getArguments();
            new Thread(() -> {
                File copy = new File(arguments.getString("cacheDirectory"), "picked-" + System.nanoTime() + arguments.getString("extension"));
                try (InputStream input = activity.getContentResolver().openInputStream(document);
                     OutputStream output = new FileOutputStream(copy)) {
                    byte[] buffer = new byte[1 << 16];
                    for (int read; (read = input.read(buffer)) > 0; ) {
                        output.write(buffer, 0, read);
                    }
                    finish("OK|" + copy.getAbsolutePath());
                } catch (Exception exception) {
                    copy.delete();
                    finish("ERROR|The selected file could not be copied: " + exception.getMessage());
                }
            }).start();
        }
    }
}
